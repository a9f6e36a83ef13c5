/*
 * Receives signed or plain JSON messages and turns them into in-game notifications, popups,
 * banners, links and deep links. GetMessagesFromServer fetches one JSON file per configured
 * message name and filters it by app version and platform. It then hands each payload entry to
 * Message, whose Action objects look up a handler by type key and run it. Handlers fill the static
 * notification and banner dictionaries or raise the showPopup event, so UI code subscribes to
 * notificationAdded and showPopup and reads GetNotifications or GetBanners. DraranorKey checks an
 * RSA signature header over a text body, and DraranorLocale maps the device country to a continent
 * code.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Text;
using System.Security.Cryptography;



/// <summary>
/// Holds the RSA public key material used to check signed text; both arrays are static and shared
/// by every call.
/// </summary>
class DraranorKey {

    internal static byte[] E = {17};

	// Encrypt: t = m^E mod N
	// Decrypt: m = t^D mod N
    // supply the obfuscated modulus here: 256 bytes XORed with the following 256 bytes
    internal static byte[] N = new byte[512];

    /// <summary>
    /// Builds public-only RSA parameters; the 256-byte modulus is rebuilt by XORing each byte of
    /// the first half of N with the byte 256 positions later, e.g. mod[0] = N[0] ^ N[256], so N has
    /// to hold at least 512 bytes or the loop throws.
    /// </summary>
    public static System.Security.Cryptography.RSAParameters GetParams() {
        System.Security.Cryptography.RSAParameters result = new System.Security.Cryptography.RSAParameters();
        result.Exponent = E;
        byte[] mod = new byte[256];
        for (int n=0; n<256; ++n) {
            mod[n] = (byte)( N[n] ^ N[n+256] );
        }
        result.Modulus = mod;
        return result;
    }

    /// <summary>
    /// Returns the body of txt only when its leading signature lines carry a valid RSA signature
    /// over that body, otherwise null. Input looks like "//sig-0:&lt;base64&gt;\n" followed by the
    /// body; every leading line starting with "//sig-" is consumed, but only a "//sig-0:" line
    /// supplies the signature, and if several do the last one wins.
    /// </summary>
    public static string GetVerifiedString(string txt) {
        if (txt == null)
            return null;
        
        // sig-0:...sig-N:
        byte[] sigBytes = null;

        int start = 0;
        // Each pass consumes one header line; the loop stops at the first line not starting with
        // "//sig-", which is where the signed body begins.
        while (start+6 <= txt.Length && txt.Substring(start,6).Equals("//sig-")) {
            int newl = txt.IndexOf('\n', start);
            // A header line with no newline after it leaves no body, so the text is rejected.
            if (newl < 0)
                return null;
            if (start+8 <= txt.Length && txt.Substring(start,8).Equals( "//sig-0:" )) {
                // Drops a trailing carriage return so CRLF text decodes; invalid base64 makes
                // FromBase64String throw out of this method.
                int end = (txt[newl-1] == '\r' ? newl-1 : newl );
                sigBytes = System.Convert.FromBase64String( txt.Substring( start+8, end-start-8 ) );
            }
            start = newl+1;
        }

        // The body is everything after the last header line, unchanged, so any change to its
        // whitespace or line endings makes verification fail.
        string js = txt.Substring(start);

        if (sigBytes == null) {
            return null; // not signed
        }

        byte[] jsBytes = System.Text.Encoding.UTF8.GetBytes(js);

        System.Security.Cryptography.RSACryptoServiceProvider RSAalg = new System.Security.Cryptography.RSACryptoServiceProvider();

        RSAalg.ImportParameters( GetParams() );
        
        // VerifyData hashes the UTF-8 body with SHA-256 and checks sigBytes as a PKCS#1 v1.5
        // signature against the imported public key; a mismatch yields false rather than an
        // exception.
        bool verified = RSAalg.VerifyData( jsBytes, new System.Security.Cryptography.SHA256Managed(), sigBytes );
        
        return (verified ? js : null);
    }
}


/// <summary>
/// Reads the device country and maps it to a two-letter continent code through a static table built
/// on first use.
/// </summary>
public class DraranorLocale
{
    static Dictionary<string,string> country_continent = null;

    /// <returns>ISO 3166 2 letter country code</returns>
    public static string GetCountryCode() {
        // Asks the Android Java side for the current activity's resources, then configuration,
        // then locale, and returns that locale's country.
        return android.app.Activity.current.jo.Call<AndroidJavaObject>("getResources").Call<AndroidJavaObject>("getConfiguration").Get<AndroidJavaObject>("locale").Call<string>("getCountry");
    }

    /// <summary>
    /// A null or empty country falls back to the device country. Lookup is exact and
    /// case-sensitive, so "fr" finds nothing and returns "--" while "FR" gives "EU".
    /// </summary>
    public static string GetContinentCode(string country=null) {
        if ( string.IsNullOrEmpty(country) ) {
            country = GetCountryCode();
        }
        if (country_continent==null) {
            char[] delim = { ',' };
            // Alternating entries: element 2k is a country code and element 2k+1 its continent, so
            // the list has to keep an even length and no repeated country, since Add throws on
            // duplicates.
            string[] codes = "A1,--,A2,--,AD,EU,AE,AS,AF,AS,AG,NA,AI,NA,AL,EU,AM,AS,AN,NA,AO,AF,AP,AS,AQ,AN,AR,SA,AS,OC,AT,EU,AU,OC,AW,NA,AX,EU,AZ,AS,BA,EU,BB,NA,BD,AS,BE,EU,BF,AF,BG,EU,BH,AS,BI,AF,BJ,AF,BL,NA,BM,NA,BN,AS,BO,SA,BR,SA,BS,NA,BT,AS,BV,AN,BW,AF,BY,EU,BZ,NA,CA,NA,CC,AS,CD,AF,CF,AF,CG,AF,CH,EU,CI,AF,CK,OC,CL,SA,CM,AF,CN,AS,CO,SA,CR,NA,CU,NA,CV,AF,CX,AS,CY,AS,CZ,EU,DE,EU,DJ,AF,DK,EU,DM,NA,DO,NA,DZ,AF,EC,SA,EE,EU,EG,AF,EH,AF,ER,AF,ES,EU,ET,AF,EU,EU,FI,EU,FJ,OC,FK,SA,FM,OC,FO,EU,FR,EU,FX,EU,GA,AF,GB,EU,GD,NA,GE,AS,GF,SA,GG,EU,GH,AF,GI,EU,GL,NA,GM,AF,GN,AF,GP,NA,GQ,AF,GR,EU,GS,AN,GT,NA,GU,OC,GW,AF,GY,SA,HK,AS,HM,AN,HN,NA,HR,EU,HT,NA,HU,EU,ID,AS,IE,EU,IL,AS,IM,EU,IN,AS,IO,AS,IQ,AS,IR,AS,IS,EU,IT,EU,JE,EU,JM,NA,JO,AS,JP,AS,KE,AF,KG,AS,KH,AS,KI,OC,KM,AF,KN,NA,KP,AS,KR,AS,KW,AS,KY,NA,KZ,AS,LA,AS,LB,AS,LC,NA,LI,EU,LK,AS,LR,AF,LS,AF,LT,EU,LU,EU,LV,EU,LY,AF,MA,AF,MC,EU,MD,EU,ME,EU,MF,NA,MG,AF,MH,OC,MK,EU,ML,AF,MM,AS,MN,AS,MO,AS,MP,OC,MQ,NA,MR,AF,MS,NA,MT,EU,MU,AF,MV,AS,MW,AF,MX,NA,MY,AS,MZ,AF,NA,AF,NC,OC,NE,AF,NF,OC,NG,AF,NI,NA,NL,EU,NO,EU,NP,AS,NR,OC,NU,OC,NZ,OC,O1,--,OM,AS,PA,NA,PE,SA,PF,OC,PG,OC,PH,AS,PK,AS,PL,EU,PM,NA,PN,OC,PR,NA,PS,AS,PT,EU,PW,OC,PY,SA,QA,AS,RE,AF,RO,EU,RS,EU,RU,EU,RW,AF,SA,AS,SB,OC,SC,AF,SD,AF,SE,EU,SG,AS,SH,AF,SI,EU,SJ,EU,SK,EU,SL,AF,SM,EU,SN,AF,SO,AF,SR,SA,ST,AF,SV,NA,SY,AS,SZ,AF,TC,NA,TD,AF,TF,AN,TG,AF,TH,AS,TJ,AS,TK,OC,TL,AS,TM,AS,TN,AF,TO,OC,TR,EU,TT,NA,TV,OC,TW,AS,TZ,AF,UA,EU,UG,AF,UM,OC,US,NA,UY,SA,UZ,AS,VA,EU,VC,NA,VE,SA,VG,NA,VI,NA,VN,AS,VU,OC,WF,OC,WS,OC,YE,AS,YT,AF,ZA,AF,ZM,AF,ZW,AF".Split( delim );
            // Capacity of half the entries equals the number of pairs.
            country_continent = new Dictionary<string,string>( codes.Length/2 );
            for ( int i=0; i<codes.Length; i+=2 ) {
                country_continent.Add(codes[i],codes[i+1]);
            }
        }
        string continent;
        return country_continent.TryGetValue(country, out continent) ? continent : "--"; // "--": no continent known, as the table's own A1, A2 and O1
    }
}


public class DraranorMessages
{

    /// <summary>
    /// Image description filled from JSON: a URL, an sdf flag and a tint color that defaults to
    /// white.
    /// </summary>
    public struct ImageInfo
    {
        public string url;
        public bool sdf;
        public Color color;
        public ImageInfo(string url, bool sdf) {
            this.url = url;
            this.sdf = sdf;
            this.color = Color.white;
        }
        public ImageInfo(string url, bool sdf, Color color) {
            this.url = url;
            this.sdf = sdf;
            this.color = color;
        }
        /// <summary>
        /// Anything that is not a Dictionary&lt;string,object&gt; leaves the struct unchanged. url
        /// is replaced only when its key exists, while sdf and color are reset on every parse of an
        /// object, so reparsing clears earlier values.
        /// </summary>
        public void Parse(object obj) {
            const bool _true = true;
            var jobj = obj as Dictionary<string,object>;
            if ( jobj==null )
                return;
            object val;
            if ( jobj.TryGetValue("url",out val) ) {
                this.url = val as string;
            }
            // sdf is true only when the key exists and holds boolean true; a non-boolean value
            // makes the cast throw.
            this.sdf = ( jobj.TryGetValue("sdf",out val) && (bool)val == _true );
            // Non-string colors, such as numbers, fall back to white.
            if ( jobj.TryGetValue("color",out val) && val.GetType()==typeof(string) ) {
                this.color = GetColorFromHex(val as string);
            } else {
                this.color = Color.white;
            }
        }
    }

    /// <summary>
    /// Parses "RRGGBB" or "RRGGBBAA" hex, with an optional 0x prefix, into a Color; any exception
    /// inside the try returns white. E.g. "FF000080" has 8 digits, so r=1, g=0, b=0,
    /// a=128/255≈0.50, while "0x00FF00" gives green with alpha 1.
    /// </summary>
    public static Color GetColorFromHex(string txt) {
        Color color = Color.white;
        try {
            string txt2 = txt;
            if ( DraranorString.StartsWith(txt2,"0x") ) txt2 = txt2.Substring(2);
            int sc = int.Parse( txt2, System.Globalization.NumberStyles.HexNumber );
            // Eight digits above 7FFFFFFF land in the sign bit of int, but masking each shifted
            // byte with 0xFF still extracts the right component.
            if ( txt2.Length==8 ) {
                color.r = ((sc>>24)&0xFF)/255f;
                color.g = ((sc>>16)&0xFF)/255f;
                color.b = (( sc>> 8)&0xFF)/255f;
                color.a = (( sc>> 0)&0xFF)/255f;
            } else {
                color.r = ((sc>>16)&0xFF)/255f;
                color.g = (( sc>> 8)&0xFF)/255f;
                color.b = (( sc>> 0)&0xFF)/255f;
                color.a = 1f;
            }
        } catch {}
        return color;
    }

    /// <summary>
    /// Cache for message JSON files, created on first use by GetMessagesFromServer.
    /// </summary>
    public static DownloadCache cache;

    public static DownloadCache imageCache = new DownloadCache("images",false,100,false);

    /// <summary>
    /// Current notifications keyed by id; stays null until the first AddNotification, which is why
    /// the getters return null rather than an empty array.
    /// </summary>
    static Dictionary<string,Notification> notifications;

    /// <summary>
    /// Raised after every AddNotification, including when an existing id is replaced.
    /// </summary>
    public static event Action<Notification> notificationAdded;

    /// <summary>
    /// Raised with each popup to show; with no subscribers popups are dropped.
    /// </summary>
    public static event Action<Popup> showPopup;

    /// <summary>
    /// Returns a copied array, so callers may add or remove while iterating it. With prioritize it
    /// sorts descending, VeryHigh first; Array.Sort is not stable, so equal priorities have no
    /// fixed order.
    /// </summary>
    public static Notification[] GetNotifications(bool prioritize=false) {
        if (notifications==null)
            return null;

        var result = new Notification[notifications.Count];

        notifications.Values.CopyTo(result,0);

        if (prioritize) {
            System.Array.Sort( result, (o1,o2) => -(o1.priority.CompareTo(o2.priority)) );
        }

        return result;
    }

    public static void AddNotification(Notification note) {
        if ( notifications==null )
            notifications = new Dictionary<string, Notification>();
        // A repeated id replaces the earlier notification without calling its OnRemove.
        notifications[note.id] = note;
        if ( notificationAdded != null ) {
            notificationAdded(note);
        }
    }

    /// <summary>
    /// Fires the notification's onRemove before dropping it; an unknown id or an empty store does
    /// nothing.
    /// </summary>
    public static void RemoveNotification(string id) {
        Notification note;
        if ( notifications!=null && notifications.TryGetValue(id,out note) ) {
            note.OnRemove();
            notifications.Remove(id);
        }
    }

    public static Notification GetNotification(string id) {
        return (notifications!=null && notifications.ContainsKey(id) ? notifications[id] : null);
    }

    static Dictionary<string,Banner> banners;

    /// <summary>
    /// Copied array of banners, or null before any AddBanner.
    /// </summary>
    public static Banner[] GetBanners() {
        if (banners==null)
            return null;
        var result = new Banner[ banners.Count ];
        banners.Values.CopyTo(result, 0);
        return result;
    }

    /// <summary>
    /// An existing id is replaced; no event is raised, so UI has to read GetBanners to see changes.
    /// </summary>
    public static void AddBanner(Banner note) {
        if ( banners==null )
            banners = new Dictionary<string, Banner>();
        banners[note.id] = note;
    }

    public static void ShowPopup(Popup popup) {
        if ( showPopup != null ) {
            showPopup(popup);
        }
    }

    /// <summary>
    /// Notification content parsed from JSON; onTap and onDismiss are bound to parsed Actions,
    /// while onRemove and onUpdate are events for UI listeners.
    /// </summary>
    public class Notification
    {
        public string id;
        
        public ImageInfo icon;
        
        public System.Action onTap;
        public System.Action onDismiss;
        
        public event System.Action onRemove;
        public event System.Action onUpdate;
        
        public bool autoCancel;
        public bool persist;

        // text content
        public string title;
        public string sub;
    
        public Priority priority = Priority.Normal;

        public Notification() {}

        /// <summary>
        /// Any exception while deserializing or parsing, such as a missing "id" key, is swallowed
        /// and reported as false.
        /// </summary>
        public bool Parse(string json) {
            try {
                return Parse( MiniJSON.Json.Deserialize(json) as Dictionary<string,object> );
            } catch {}
            return false;
        }

        /// <summary>
        /// Requires a non-empty "id"; a missing key makes the indexer throw, which only the string
        /// overload catches. Other fields are optional and keep their values when absent.
        /// </summary>
        public bool Parse(Dictionary<string,object> dict) {
            if (dict==null)
                return false;
            
            this.id = dict["id"] as string;
            
            if ( string.IsNullOrEmpty(this.id) )
                return false;

            object val;
            if ( dict.TryGetValue("title",out val) ) {
                this.title = val as string;
            }
            if ( dict.TryGetValue("subtitle",out val) ) {
                this.sub = val as string;
            }
            if ( dict.TryGetValue("image",out val) ) {
                // icon is a struct field, so Parse updates it in place.
                this.icon.Parse(val);
            }

            // Only an exact Dictionary<string,object> is accepted; it maps an action type to its
            // data, and that Action's Invoke becomes the callback.
            if ( dict.TryGetValue("onTap",out val) && val.GetType()==typeof(Dictionary<string,object>) ) {
                this.onTap = ( new Action(val as Dictionary<string,object>) ).Invoke;
            }
            if ( dict.TryGetValue("onDismiss",out val) && val.GetType()==typeof(Dictionary<string,object>) ) {
                this.onDismiss = ( new Action(val as Dictionary<string,object>) ).Invoke;
            }
            
            // Flags depend only on key presence: "autoCancel": false still sets autoCancel to
            // true.
            this.autoCancel = dict.ContainsKey("autoCancel");
            this.persist = dict.ContainsKey("persist");
            
            return true;
        }
        
        public void OnRemove() {
            if (onRemove!=null)
                onRemove();
        }
        public void OnUpdate() {
            if (onUpdate!=null)
                onUpdate();
        }
    
        public string GetTitle() {
            return Translation.Str( title );
        }
        public string GetSubTitle() {
            return Translation.Str( sub );
        }
    
        /// <summary>
        /// These values drive the sort in GetNotifications, higher first.
        /// </summary>
        public enum Priority {
            VeryLow=0,
            Low=1,
            Normal=2,
            High=3,
            VeryHigh=4
        }
    }

    /// <summary>
    /// Dialog description; button actions and onAbort and onClose are bound to parsed Actions the
    /// same way as in Notification.
    /// </summary>
    public class Popup
    {
        public string head;
        public string body;
        public ImageInfo icon;
        public ButtonInfo[] buttons;
        public int defaultBtn;
        public System.Action onAbort;
        public System.Action onClose;

        public class ButtonInfo {
            public string label;
            public System.Action action;
            public Color color;
            public ImageInfo image;
            /// <summary>
            /// Set only by the image constructors; the label constructors leave it false and leave
            /// color at its default.
            /// </summary>
            public bool hasImage;
            public ButtonInfo() {}
            public ButtonInfo(string label) {
                this.label = label;
            }
            public ButtonInfo(string label, System.Action action) {
                this.label = label;
                this.action = action;
            }
            public ButtonInfo(string label, System.Action action, Color color) {
                this.label = label;
                this.action = action;
                this.color = color;
            }
            public ButtonInfo(ImageInfo image) {
                this.image = image;
                hasImage = true;
            }
            public ButtonInfo(ImageInfo image, System.Action action) {
                this.image = image;
                this.action = action;
                hasImage = true;
            }
            public ButtonInfo(ImageInfo image, System.Action action, Color color) {
                this.image = image;
                this.action = action;
                this.color = color;
                hasImage = true;
            }
        }

        public Popup() {}

        public bool Parse(string json) {
            try {
                return Parse( MiniJSON.Json.Deserialize(json) as Dictionary<string,object> );
            } catch {}
            return false;
        }
        /// <summary>
        /// Accepts any non-null dictionary and returns true; every key is optional.
        /// </summary>
        public bool Parse(Dictionary<string,object> dict) {
            if (dict==null)
                return false;

            object val;
            if ( dict.TryGetValue("header",out val) ) {
                this.head = val as string;
            }
            if ( dict.TryGetValue("body",out val) ) {
                this.body = val as string;
            }
            if ( dict.TryGetValue("image",out val) ) {
                this.icon.Parse(val);
            }
            if ( dict.TryGetValue("buttons",out val) && val.GetType()==typeof(List<object>) ) {
                var btns = val as List<object>;
                // One ButtonInfo per list entry keeps indices aligned with the JSON; an entry that
                // is not an object stays a blank button with a null label and an all-zero color,
                // since the continue skips the white default.
                this.buttons = new ButtonInfo[btns.Count];
                for (int i=0; i<btns.Count; ++i) {
                    this.buttons[i] = new ButtonInfo();
                    var btn = btns[i] as Dictionary<string,object>;
                    if (btn==null)
                        continue;
                    if ( btn.TryGetValue("label",out val) ) {
                        this.buttons[i].label = val as string;
                    }
                    if ( btn.TryGetValue("action",out val) && val!=null && val.GetType()==typeof(Dictionary<string,object>) ) {
                        this.buttons[i].action = ( new Action(val as Dictionary<string,object>) ).Invoke;
                    }
                    if ( btn.TryGetValue("color",out val) && val!=null && val.GetType()==typeof(string) ) {
                        this.buttons[i].color = GetColorFromHex(val as string);
                    } else {
                        this.buttons[i].color = Color.white;
                    }
                }
            }

            // -1 means no default button; the value goes through Convert.ToInt32, which throws on
            // non-numeric text.
            this.defaultBtn = -1;
            if ( dict.TryGetValue("defaultBtn",out val) ) {
                this.defaultBtn = System.Convert.ToInt32(val);
            }
            if ( dict.TryGetValue("onAbort",out val) && val.GetType()==typeof(Dictionary<string,object>) ) {
                this.onAbort = ( new Action(val as Dictionary<string,object>) ).Invoke;
            }
            if ( dict.TryGetValue("onClose",out val) && val.GetType()==typeof(Dictionary<string,object>) ) {
                this.onClose = ( new Action(val as Dictionary<string,object>) ).Invoke;
            }

            return true;
        }

        public string GetHead() {
            return Translation.Str(head);
        }
        public string GetBody() {
            return Translation.Str(body);
        }
        /// <summary>
        /// i has to be a valid index into buttons, and buttons is null when the JSON had no button
        /// list.
        /// </summary>
        public string GetButtonLabel(int i) {
            return Translation.Str( buttons[i].label );
        }
    }

    /// <summary>
    /// Banner chosen by id and template, keeping the whole source object in data alongside parsed
    /// images and colors.
    /// </summary>
    public class Banner {
        public string id;
        public string template;
        public Dictionary<string,ImageInfo> images = new Dictionary<string,ImageInfo>(1);
        public Dictionary<string,Color> colors = new Dictionary<string,Color>(2);
        public Dictionary<string,object> data;
        public System.Action action;
        public Banner() {}
        /// <summary>
        /// Requires non-empty "id" and "template"; missing keys throw from the indexer. Images and
        /// colors are added with Add, so parsing the same instance twice throws on keys already
        /// present.
        /// </summary>
        public bool Parse(Dictionary<string,object> dict) {
            if (dict==null)
                return false;

            this.id = dict["id"] as string;
            this.template = dict["template"] as string;

            if ( string.IsNullOrEmpty(this.id) || string.IsNullOrEmpty(this.template) )
                return false;

            // Stores a reference to the source dictionary, not a copy.
            data = dict;

            // action
            object val;
            if ( data.TryGetValue("onTap",out val) && val!=null && val.GetType()==typeof(Dictionary<string,object>) ) {
                this.action = ( new Action(val as Dictionary<string,object>) ).Invoke;
            }

            // images
            if ( data.TryGetValue("images",out val) ) {
                var imgs = val as Dictionary<string,object>;
                if (imgs!=null) {
                    foreach ( var imgiter in imgs ) {
                        var imginfo = new ImageInfo();
                        imginfo.Parse(imgiter.Value);
                        this.images.Add(imgiter.Key,imginfo);
                    }
                }
            }

            // colors
            if ( data.TryGetValue("colors",out val) ) {
                var cols = val as Dictionary<string,object>;
                if (cols!=null) {
                    foreach ( var coliter in cols ) {
                        // Non-string or malformed values become white through GetColorFromHex's
                        // catch.
                        var col = GetColorFromHex(coliter.Value as string);
                        this.colors.Add(coliter.Key,col);
                    }
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Wraps one typed action: the type string selects a handler from a static table and data
    /// carries its arguments. Invoke runs that handler with this instance, and unknown types do
    /// nothing.
    /// </summary>
    public class Action
    {
        //actions
        static Dictionary<string,Action<Action>> delegateLookup;

        /// <summary>
        /// Null when the type had no registered handler at construction.
        /// </summary>
        Action<Action> actionDelegate;

        public Dictionary<string,object> data;
        
        public Action(string type, Dictionary<string,object> dict) {
            Init(type,dict);
        }

        /// <summary>
        /// Each key is treated as an action type and re-initializes this instance, so with several
        /// keys only the last one enumerated survives; an empty dictionary leaves no handler.
        /// </summary>
        public Action(Dictionary<string,object> dict) {
            foreach (var iter in dict) {
                Init( iter.Key, iter.Value as Dictionary<string,object> );
            }
        }

        void Init(string type, Dictionary<string,object> dict) {
            data = dict;
            EnsureDelegatesInit();
            // TryGetValue writes null on a miss, clearing any handler from an earlier Init.
            delegateLookup.TryGetValue(type,out actionDelegate);
        }

        /// <summary>
        /// Builds the shared type table on first use; these six built-in keys cannot be registered
        /// again.
        /// </summary>
        static void EnsureDelegatesInit() {
            if (delegateLookup!=null)
                return;

            delegateLookup = new Dictionary<string, Action<Action>>();

            delegateLookup.Add( "Link", OpenLink );
            delegateLookup.Add( "Deeplink", Deeplink );

            delegateLookup.Add( "Notification", AddNotification );
            delegateLookup.Add( "RemoveNotification", RemoveNotification );

            delegateLookup.Add( "Popup", ShowPopup );

            delegateLookup.Add( "Banner", AddBanner );
        }

        /// <summary>
        /// Registers a custom action type; Add throws if the key already exists, built-in names
        /// included. Actions built earlier keep the handler they resolved then, so registration has
        /// to come before parsing messages that use the key.
        /// </summary>
        public static void AddActionDelegate(string key, Action<Action> actionDelegate) {
            EnsureDelegatesInit();
            delegateLookup.Add(key,actionDelegate);
        }

        public void Invoke() {
            if ( actionDelegate != null ) {
                actionDelegate(this);
            }
        }
        
        //Action implementations

        static void OpenLink(Action sender) {
            // Prefers "url-android" over the generic "url"; with neither key nothing opens.
            object val;
            if ( sender.data.TryGetValue("url-android",out val) ) {
                Application.OpenURL( val as string );
            } else
            if ( sender.data.TryGetValue("url",out val) ) {
                Application.OpenURL( val as string );
            }
        }

        static void Deeplink(Action sender) {
            object val;
            // Without "command" nothing runs; path defaults to an empty string and args to null.
            if ( sender.data.TryGetValue("command",out val)) {
                string cmd = val as string;
                Dictionary<string,object> args = null;
                string path = string.Empty;
                if ( sender.data.TryGetValue("path",out val) ) {
                    path = val as string;
                }
                if ( sender.data.TryGetValue("args",out val) ) {
                    args = val as Dictionary<string,object>;
                }
                DeepLinks.ExecuteDeeplink(cmd, path, args);
            }
        }

        /// <summary>
        /// Stores the notification only if parsing this action's data succeeds.
        /// </summary>
        static void AddNotification(Action sender) {
            var note = new Notification();
            if ( note.Parse(sender.data) ) {
                DraranorMessages.AddNotification(note);
            }
        }

        static void RemoveNotification(Action sender) {
            // data has to contain "id", or the indexer throws.
            DraranorMessages.RemoveNotification( sender.data["id"] as string );
        }

        static void ShowPopup(Action sender) {
            // Checked before parsing, so no Popup is built when nothing listens.
            if ( showPopup==null ) {
                return;
            }
            var popup = new Popup();
            if ( popup.Parse(sender.data) ) {
                showPopup(popup);
            }
        }

        static void AddBanner(Action sender) {
            var banner = new Banner();
            if ( banner.Parse(sender.data) ) {
                DraranorMessages.AddBanner(banner);
            }
        }

        /// <summary>
        /// Turns a JSON object into one Action per key in enumeration order, e.g.
        /// {"Popup":{...},"Link":{"url":"..."}} gives two Actions. A value that is not an object
        /// gives an Action with null data.
        /// </summary>
        public static Action[] ParseArray(Dictionary<string,object> items) {
            var result = new Action[ items.Count ];
            int inc = 0;
            foreach (var item in items) {
                result[inc++] = new Action(item.Key,item.Value as Dictionary<string,object>);
            }
            return result;
        }
    }

    /// <summary>
    /// A parsed message keeps its raw JSON in data and runs its actions in order when InvokeActions
    /// is called.
    /// </summary>
    public class Message
    {
        Action[] actions;

        public Dictionary<string,object> data;

        public Message() {}
        
        public void InvokeActions() {
            if (actions!=null) {
                foreach (var action in actions) {
                    action.Invoke();
                }
            }
        }

        public static Message Parse(string js) {
            return Parse(MiniJSON.Json.Deserialize(js) as Dictionary<string,object>);
        }
        /// <summary>
        /// dict has to be non-null, since ParseArray reads its Count.
        /// </summary>
        public static Message Parse(Dictionary<string,object> dict) {
            return new Message() {
                data = dict,
                actions = Action.ParseArray(dict)
            };
        }
        /// <summary>
        /// Returns null for a null array; each element is parsed as a message object, keeping its
        /// index.
        /// </summary>
        public static Message[] ParseArray(List<object> jsonArray) {
            if (jsonArray==null)
                return null;
            var result = new Message[ jsonArray.Count ];
            for (int i=0; i<jsonArray.Count; ++i) {
                result[i] = Message.Parse(jsonArray[i] as Dictionary<string,object>);
            }
            return result;
        }
    }

    /// <summary>
    /// Picks up any new messages that the server has for us.
    /// </summary>
    public static void GetMessagesFromServer() {
        // All work happens in the config callback; a missing config or empty messagesFolderUri
        // skips the whole fetch.
        CloudConfig.GetCurrent( (config) => {
            if (config==null || string.IsNullOrEmpty(config.messagesFolderUri))
                return;

            if (cache==null) {
                cache = new DownloadCache("messages",false,-1,false);
            }

            string folder = config.messagesFolderUri;

            // Message names come from the "messages" cloud setting, falling back to "default",
            // separated by commas; e.g. "news, sale" fetches <folder>/news.json and
            // <folder>/sale.json.
            string[] messages = CloudSettings.GetString("messages","default").Split(new char[]{','});
            for (int j=0; j<messages.Length; ++j) {
                string uri = folder+"/"+messages[j].Trim()+".json";
            cache.FetchText( uri, (txt) => {
                // Empty text or anything that is not a JSON object is ignored.
                if ( string.IsNullOrEmpty(txt) )
                    return;
                var json = MiniJSON.Json.Deserialize( txt ) as Dictionary<string,object>;
                if ( json==null )
                    return;

                // check minimum version
                System.Version appver = new System.Version( Application.version );
                object val;
                // Version bounds are inclusive: with app 1.4.0, a maximum of 1.3.9 rejects the
                // file while 1.4.0 accepts it. System.Version throws on strings it cannot parse.
                if ( json.TryGetValue("minimum-version",out val) && val!=null ) {
                    var minver = new System.Version( val as string );
                    if ( appver < minver )
                        return;
                }
                if ( json.TryGetValue("maximum-version",out val) && val!=null ) {
                    var maxver = new System.Version( val as string );
                    if ( appver > maxver )
                        return;
                }

                // check platforms
                if ( json.TryGetValue("platforms",out val) && val!=null ) {
                    // The file applies only if "android" appears in the list, compared after
                    // trimming and lowercasing; e.g. "iOS, Android" matches at index 1 and breaks,
                    // while no match leaves i equal to the length.
                    string[] platforms = (val as string).Split(',');
                    int i=0;
                    for ( i=0; i<platforms.Length; ++i ) {
                        string token = platforms[i].Trim().ToLower();
                        if (token=="android") {
                            break;
                        }
                    }
                    if (i==platforms.Length) {
                        return;
                    }
                }

                // check payload
                if ( json.TryGetValue("payload",out val) && val!=null ) {
                    // payload has to be a JSON array of message objects; each message's actions
                    // run right away, in array order.
                    var msgs = DraranorMessages.Message.ParseArray( val as List<object> );
                    if (msgs!=null) {
                        foreach ( var message in msgs ) {
                            if (message==null)
                                continue;
                            DraranorMessages.ProcessMessage(message);
                        }
                    }
                } else {
                    return;
                }
            });
            }
        });
    }

    /// <summary>
    /// Runs every action of the message.
    /// </summary>
    static void ProcessMessage(Message msg) {
        msg.InvokeActions();
    }
}

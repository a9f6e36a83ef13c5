/*
 * Lists the map's locations and answers questions about them using the player's total travelled
 * distance from GameData. The shared asset is loaded lazily from Resources and cached. Each
 * MapLocation loads its pin, postcard and background sprites on demand through coroutines started
 * on Global.instance, and keeps them on itself. Index queries resolve a location's secret IDs
 * against the vehicle and costume sets. ApplyDistanceUpdate turns newly reached distance into
 * unlocks, then advances the applied-distance counters so the next check starts where this one
 * ended.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[CreateAssetMenu(fileName = "ThemeMapDatabase", menuName = "Dataset/Theme Map Database")]
public class ThemeMapDatabase:ScriptableObject
{
    /// <summary>
    /// Id of the starting location, which GetAllValidLocations keeps whatever its unlockDistance.
    /// </summary>
    const string FIRST_LEVEL_ID = "themename.forest";
    /// <summary>
    /// One map stop: its theme, the total distance that unlocks it, the IDs of its secret vehicles
    /// and costumes, its free rewards, and resource names for its images.
    /// </summary>
    [Serializable]
    public class MapLocation
    {
        public string id;
        /// <summary>
        /// Runtime sprite caches. They are not serialized, so they start null and are filled by
        /// LoadPin or LoadAssetsAsync.
        /// </summary>
        [NonSerialized]
        public Sprite iconSprite;
        [NonSerialized]
        public Sprite photoSprite;
        [NonSerialized]
        public Sprite backgroundSprite;
        public BrakesThemeInfo theme;
        /// <summary>
        /// GetSecretUnlockChance samples this curve at a distance inside this location's segment of
        /// the route.
        /// </summary>
        public AnimationCurve secretUnlockChance = new AnimationCurve();
        /// <summary>
        /// Total travelled distance at which the location counts as reached. Most index queries
        /// skip locations where this is zero or less.
        /// </summary>
        public float unlockDistance;
        /// <summary>
        /// Resource names without folder or extension; the loaders add the Map subfolder and .png
        /// or .jpg.
        /// </summary>
        public string iconStr;
        public string photoStr;
        public string[] secretIDs;
        public string freeVehicleID;
        public string freeCostumeID;
        public string backgroundStr;
        public string mapPlateStr;
        public Color mapPlateColor;
        public string themePackID;

        public MapLocation(string _id, BrakesThemeInfo _theme, float _unlockDistance, string _packID, string[] _secretIDs, string _icon,  string _photo, string _freeVehicleID, string _freeCostumeID, string _background, string _mapPlateStr, Color _mapPlateColor)
        {
            id = _id;
            theme = _theme;
            unlockDistance = _unlockDistance;
            secretIDs = _secretIDs;
            iconStr = _icon;
            photoStr = _photo;
            freeVehicleID = _freeVehicleID;
            freeCostumeID = _freeCostumeID;
            backgroundStr = _background;
            mapPlateStr = _mapPlateStr;
            mapPlateColor = _mapPlateColor;
            themePackID = _packID;
        }

        /// <summary>
        /// Display text comes from Translation, keyed by id, and by id plus ".desc" for the
        /// tagline.
        /// </summary>
        public string name => Translation.Get(id);
        public string tagline{ get {return Translation.Get(id + ".desc") ;}}
        /// <summary>
        /// Passes the pin sprite to onRefresh at once when it is cached; otherwise after the async
        /// load has cached it. If the resource is missing, the callback never runs.
        /// </summary>
        public void LoadPin(Action<Sprite> onRefresh)
        {
               if (iconSprite != null)
               {
                   onRefresh(iconSprite);
               }
               else
               {
                    string path = Global.ResourceRoot + "/Map/Pins/" + iconStr + ".png";
                    Global.instance.StartCoroutine(LoadTextureAsync(path,(Sprite spr)=>
                    {
                        iconSprite = spr;
                        onRefresh(iconSprite);
                    }));
               }
        }

        /// <summary>
        /// onRefresh runs once right away if any sprite is already cached, then again each time a
        /// missing sprite finishes loading. Callers should expect several calls and re-read
        /// whichever sprites are set each time.
        /// </summary>
        public void LoadAssetsAsync(Action onRefresh)
        {
            if (iconSprite != null || photoSprite != null || backgroundSprite != null)
            {
                onRefresh();
            }
            
            //Load Sprites 
            if (iconSprite == null)
            {
                // Each missing sprite starts its own coroutine, so the loads can finish in any
                // order.
                string path = Global.ResourceRoot + "/Map/Pins/" + iconStr + ".png";
                Global.instance.StartCoroutine(LoadTextureAsync(path,(Sprite spr)=>
                {
                    iconSprite = spr;
                    onRefresh();
                }));
            }
            if (photoSprite == null)
            {
                string path = Global.ResourceRoot + "/Map/Postcards/" + photoStr + ".jpg";
                Global.instance.StartCoroutine(LoadTextureAsync(path,(Sprite spr)=>
                {
                    photoSprite = spr;
                    onRefresh();
                }));
            }
            if (backgroundSprite == null)
            {
                string path = Global.ResourceRoot + "/Map/Backgrounds/" + backgroundStr + ".jpg";
                Global.instance.StartCoroutine(LoadTextureAsync(path,(Sprite spr)=>
                {
                    backgroundSprite = spr;
                    onRefresh();
                }));
            }
        }
    }
        
        private static ThemeMapDatabase _instance;
        /// <summary>
        /// Number of textures currently being decoded by LoadTextureAsync. It rises only when the
        /// resource was found and falls after the callback returns.
        /// </summary>
        public static int texturesLoading = 0;
       
        /// <summary>
        /// Route order matters: ApplyDistanceUpdate walks it from the start, and
        /// GetSecretUnlockChance treats index + 1 as the next location.
        /// </summary>
        public MapLocation[]content;
        public static ThemeMapDatabase instance
        {
            get
            {
                if (_instance == null)
                {
                    // If the asset is missing this stays null, and loading is retried on the next
                    // access.
                    _instance =     Resources.Load<ThemeMapDatabase>(Global.ResourceRoot + "/ThemeMapDatabase");
                }
                 return _instance;
                
            }
        }

        /// <summary>
        /// True when any secret ID names a vehicle or costume the player doesn't have yet. Each ID
        /// is checked against both sets, and IDs found in neither are skipped. An empty list gives
        /// false.
        /// </summary>
        public bool ThemeEligibleForSecretPrize(int index)
        {
            MapLocation loc = content[index];
            for (int i = 0; i < loc.secretIDs.Length; i++)
            {
                int _index = VehicleInfoSet.instance.GetIndex(loc.secretIDs[i]);
                if (_index > -1)
                {
                    if (!GameData.GetVehicleAvailable(_index))
                        return true;
                }
                _index = CostumeInfoSet.instance.GetIndex(loc.secretIDs[i]);
                if (_index > -1)
                {
                    if (!GameData.GetCostumeAvailable(_index))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compares theme references in order and returns the first match, or -1.
        /// </summary>
        public int GetMapIndex(ThemeInfo theme)
        {
            for (int i = 0; i < content.Length; i++)
            {
                if (content[i].theme == theme)
                    return i;
            }
            return -1;
        }

        public int GetMapIndex(int themeIndex)
        {
           // Turns an index into ThemeInfoSet data into a location index through the theme asset.
           return  GetMapIndex(ThemeInfoSet.instance.data[themeIndex]);
        }

        /// <summary>
        /// First location whose id matches, or -1.
        /// </summary>
        public int GetMapIndex(string identifier)
        {
            for (int i = 0; i < content.Length; i++)
            {
                if (content[i].id == identifier)
                    return i;
            }
            return -1;
        }
    

        /// <summary>
        /// Samples the curve at the total distance, clamped between this location's and the next
        /// location's unlockDistance. Example: with 100 and 500, travelling 300 samples at 300, and
        /// travelling 50 samples at 100. For the last location, or once the next is reached, the
        /// last key's time is used, so the curve needs at least one key.
        /// </summary>
        public float GetSecretUnlockChance(int index)
        {
         MapLocation loc = content[index];
         if (index + 1 >= content.Length)
         {
             Keyframe lastKey = loc.secretUnlockChance[loc.secretUnlockChance.length - 1];
             return loc.secretUnlockChance.Evaluate(lastKey.time);
         }
         MapLocation furtherLoc = content[index + 1];
         if (GameData.GetTravelledDistanceTotal() >= furtherLoc.unlockDistance)
         {
             Keyframe lastKey = loc.secretUnlockChance[loc.secretUnlockChance.length - 1];
             return loc.secretUnlockChance.Evaluate(lastKey.time);
         }
         
         float mapSegmentDistance = Mathf.Clamp(GameData.GetTravelledDistanceTotal(), loc.unlockDistance,  furtherLoc.unlockDistance);
         return loc.secretUnlockChance.Evaluate(mapSegmentDistance);
        }
        
        /// <summary>
        /// Keeps the secretIDs order and skips IDs the vehicle set doesn't know.
        /// </summary>
        public  VehicleInfo[] GetSecretVehiclesInTheme(int index)
        {
            List<VehicleInfo> data = new List<VehicleInfo>();
            string[] themeIDs = content[index].secretIDs;
            for (int i = 0; i < themeIDs.Length; i++)
            {
                int _index = VehicleInfoSet.instance.GetIndex(themeIDs[i]);
                if (_index > -1)
                    data.Add(VehicleInfoSet.instance.data[_index]);
            }
      
            return data.ToArray();
        }
        
        /// <summary>
        /// Same lookup as GetSecretVehiclesInTheme, against the costume set.
        /// </summary>
        public  CostumeItemInfo[] GetSecretCostumesInTheme(int index)
        {
            List<CostumeItemInfo> data = new List<CostumeItemInfo>();
            string[] themeIDs = content[index].secretIDs;
            for (int i = 0; i < themeIDs.Length; i++)
            {
                int _index = CostumeInfoSet.instance.GetIndex(themeIDs[i]);
                if (_index > -1)
                    data.Add(CostumeInfoSet.instance.data[_index]);
            }
      
            return data.ToArray();
        }

        /// <summary>
        /// Returns ThemeInfoSet indices, not location indices, for each reached location. A
        /// location at distance zero or below always qualifies, and a theme missing from
        /// ThemeInfoSet adds -1.
        /// </summary>
        public  List<int> GetUnlockedThemes()
        {
           var themes = new List<int>();
           float distance = GameData.GetTravelledDistanceTotal();
           for (int i = 0; i < content.Length; i++)
           {
              if (distance >= content[i].unlockDistance)
              {
                    int index = Array.FindIndex(ThemeInfoSet.instance.data, data => data == content[i].theme);
                    themes.Add(index);
              }
          
            }
           return themes;            
        }

        /// <summary>
        /// Example: with 350 travelled and index 2 the last unlocked, index 3 at 500 gives 150.
        /// Returns 0 once the last index is unlocked.
        /// </summary>
        public float GetDistanceToNextTheme()
        {
                float distanceCurrent = GameData.GetTravelledDistanceTotal();
                int lastUnlocked = GetIndexOfLastUnlockedTheme();
                if (lastUnlocked + 1 >= content.Length)
                        return 0;
                return content[(lastUnlocked + 1)].unlockDistance - distanceCurrent;
        }

        /// <summary>
        /// Scans downward to index 1 for the highest reached location with a positive
        /// unlockDistance. Index 0 is never tested; it is the fallback.
        /// </summary>
        public int GetIndexOfLastUnlockedTheme()
        {
            var distanceCurrent = GameData.GetTravelledDistanceTotal();
            for (int i = content.Length - 1; i > 0; i--)
        {
            if (content[i].unlockDistance > 0 && distanceCurrent >= content[i].unlockDistance)
                return i;
        }
        return 0;
        }

        /// <summary>
        /// Same scan and result as GetIndexOfLastUnlockedTheme.
        /// </summary>
        public int GetIndexOfLastMilestone() 
        {
            var distanceCurrent = GameData.GetTravelledDistanceTotal();
            for (int i = content.Length - 1; i > 0; i--)
            {
                if (content[i].unlockDistance > 0 && distanceCurrent >= content[i].unlockDistance)
                    return i;
            }
            return 0;
        }

        /// <summary>
        /// Highest index above 0 with a positive unlockDistance, whatever the distance travelled; 0
        /// if there is none.
        /// </summary>
        public int GetLastTheme()
        {
            for (int i = content.Length - 1; i > 0; i--)
            {
                if (content[i].unlockDistance > 0)
                    return i;
            }
            return 0;
        }

        public static void ApplyDistanceUpdate()
        {
           // Read before the applied counters advance below, so it marks where the previous update
           // stopped.
           float lastDistanceTotal = GameData.GetAppliedDistanceTotal();
           float distanceTotal = GameData.GetTravelledDistanceTotal();
           MapLocation[] locations = instance.content;
           for (int i = 0; i < locations.Length; i++)
           {
               // Stops at the first unreached location. For each reached location, including ones
               // handled on earlier calls, it marks the first vehicle and costume tied to that
               // location index as unlocked.
               if (distanceTotal < locations[i].unlockDistance) break;
               int v = DraranorExtensions.First(VehicleInfoSet.instance.GetThemeLocationVehicles(i)).index;
               int c = DraranorExtensions.First(CostumeInfoSet.instance.GetThemeLocationCostumes(i)).index;
               GameData.SetVehicleUnlocked(v);
               GameData.SetCostumeUnlocked(c);
           }
           //UnlockMapMilestones Between that distance
            MapMilestone[] milestones =  MapMilestoneInfoSet.instance.GetMilestonesInRange(lastDistanceTotal, distanceTotal);
            foreach (var t in milestones)
            {
                    t.UnlockNode();
            }
            
            
           //Discount the difference in distances
           float purchaseMilesToApply = GameData.GetDistanceFromPurchase() -  GameData.GetAppliedDistanceFromPurchase();
           float travelMilesToApply  = GameData.GetBaseTravelledDistanceTotal() - GameData.GetAppliedTravelDistance();
           float adsMilesToApply = GameData.GetDistanceFromAds() - GameData.GetAppliedDistanceFromAds();
           GameData.AddAppliedDistanceFromPurchase (purchaseMilesToApply);
           GameData.AddAppliedTravelDistance (travelMilesToApply);
           GameData.AddAppliedDistanceFromAds (adsMilesToApply);
        }
        public static bool IsMapCompleteAtDistance(float distance)
        {
            // Compares against the unlockDistance of the location chosen by GetLastTheme.
            return distance >= instance.content[instance.GetLastTheme()].unlockDistance;
        }

        /// <summary>
        /// True when a location's unlockDistance lies after the applied total and strictly below
        /// the current total. Example: applied 90, current 120 and a location at 100 gives true; a
        /// current of exactly 100 gives false.
        /// </summary>
        public bool ThemeUnlockReady()
        {
            float distance = GameData.GetTravelledDistanceTotal();
            float lastCheckedDistance = GameData.GetAppliedDistanceTotal();
            //C'mon We Know you finished the game already
            if (IsMapCompleteAtDistance(lastCheckedDistance))
                return false;
            for (int i = 0; i < content.Length; i++)
            {
                if(lastCheckedDistance < content[i].unlockDistance && distance > content[i].unlockDistance)
                    return true;
            }

            return false;
        }
        /// <summary>
        /// Largest unlockDistance; 0 when the list is empty or none is positive.
        /// </summary>
        public float GetFurthestDistance()
        {
            float targetDistance = 0;

            for (int i = 0; i < content.Length; i++)
            {
                if (content[i].unlockDistance > targetDistance)
                {
                    targetDistance = content[i].unlockDistance;
                }
            }
            return targetDistance;
        }

        /// <summary>
        /// Index of the largest unlockDistance, the first one on a tie; -1 when none is positive.
        /// </summary>
        public int GetFinalLevelIndex()
        {
            float targetDistance = 0;
            int finalIndex = -1;

            for (int i = 0; i < content.Length; i++)
            {
                if (content[i].unlockDistance > targetDistance)
                {
                    targetDistance = content[i].unlockDistance;
                    finalIndex = i;
                }
            }

            return finalIndex;
        }
        
        /// <summary>
        /// Keeps locations with a positive unlockDistance, plus the starting location. OrderBy is
        /// stable, so equal distances keep list order.
        /// </summary>
        public MapLocation[] GetAllValidLocations()
        {
            List<MapLocation> valid = new List<MapLocation>();
            for (int i = 0; i < content.Length; i++)
            {
                if (content[i].unlockDistance > 0)
                    valid.Add(content[i]);
                if (content[i].id == FIRST_LEVEL_ID)
                    valid.Add(content[i]);

            }

            valid = valid.OrderBy(x => x.unlockDistance).ToList();
            return valid.ToArray();
        }
        /// <summary>
        /// Loads the image as a TextAsset and decodes its bytes into a texture. After waiting a
        /// frame, it wraps the whole texture in a sprite pivoted bottom-left and passes it on. A
        /// missing resource ends the coroutine with no callback.
        /// </summary>
        private static IEnumerator LoadTextureAsync(string str,Action<Sprite> onLoaded)
        {
            ResourceRequest request = Resources.LoadAsync<TextAsset>(str);
            yield return request;
            if (request.asset != null)
            {
                ThemeMapDatabase.texturesLoading++;
                byte[] data = ((TextAsset) request.asset).bytes;
                // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded
                // image.
                Texture2D tex = new Texture2D(2, 2);
                tex.LoadImage(data);
                yield return null;
                Rect rect = new Rect(0, 0, tex.width, tex.height);
                Vector2 pivot = Vector2.zero;
                Sprite spr = Sprite.Create(tex, rect, pivot);
                onLoaded(spr);
                ThemeMapDatabase.texturesLoading--;
            }
        }
}

/*
 * Wraps a PopupDialog object so one dialog can be reused with any header, message, optional image
 * and a varying number of option buttons. The constructor looks up the child objects once and
 * caches their components in parallel arrays indexed by button position. Each Show call rewrites
 * the texts, shows or hides buttons and passes the result callback to PopupDialog.Show. The
 * DraranorMessages.Popup overloads build that call from a popup, route the chosen index to a
 * button action or the abort handler, and fill in icons later as the image cache delivers sprites.
 */
using UnityEngine;
using UnityEngine.UI;

public class DynamicDialog
{
    protected PopupDialog popupDialog;

    private Text messageText;
    private Text headerTxt;
    private ImageField messageImg;

    private GameObject headerObj;
    private GameObject[] buttonObjs;
    private Text[] buttonTxts;

    private Button[] buttonBtns;
    private ImageField[] buttonImgs;

    private Button selectOnDismiss;
    private Button selectOnDismissFirst;

    /// <summary>
    /// One image slot with two alternative renderers, a plain Image and an SDF Image, under one
    /// GameObject; a null root makes every call on it do nothing.
    /// </summary>
    private class ImageField {
        private GameObject obj;
        private Image img;
        private Image sdf;
        
        public ImageField( Transform root ) {
            if( root == null ) {
                img = null;
                sdf = null;
                obj = null;
                return;
            }

            img = root.Find("Image").GetComponent<Image>();
            sdf = root.Find("SDF").GetComponent<Image>();

            obj = root.gameObject;
        }

        public void Clear() {
            if( obj == null )
                return;

            // A null sprite takes the hiding path in Set, so the isSdf flag passed here has no
            // effect.
            Set( null, true );
        }

        public void Set( Sprite sprite, bool isSdf ) {
            if( obj == null )
                return;

            if( sprite == null ) {
                obj.SetActive( false );
                return;
            }

            // Only the renderer chosen by isSdf is enabled, but both receive the sprite, so a
            // later mode switch needs no new sprite.
            img.enabled = !isSdf;
            sdf.enabled = isSdf;
            sdf.sprite = img.sprite = sprite;

            obj.SetActive( true );
        }
    }

    public DynamicDialog(Transform xForm)
    {
        popupDialog = xForm.GetComponent<PopupDialog>();

        var dialog = popupDialog.transform.Find( "Dialog" );

        var header = dialog.Find( "Header" );
        if( header != null ) {
            headerObj = header.gameObject;
            headerTxt = headerObj.GetComponentInChildren<Text>(true);
        } else {
            headerObj = null;
        }

        var messageObj = dialog.Find( "Content/Text" );
        messageText = messageObj != null ? messageObj.GetComponent<Text>() : null;

        messageImg = new ImageField( dialog.Find( "Content/ImageField" ) );

        var options = dialog.Find( "Options" );
        // Passing true includes inactive buttons, so buttons hidden by an earlier Show are still
        // found; hierarchy order defines each option's index.
        buttonBtns = options.GetComponentsInChildren<Button>(true);

        buttonObjs = new GameObject[ buttonBtns.Length ];
        buttonTxts = new Text[ buttonBtns.Length ];
        buttonImgs = new ImageField[ buttonBtns.Length ];

        for( int i = 0; i < buttonBtns.Length; ++i ) {
            buttonTxts[i] = buttonBtns[i].GetComponentInChildren<Text>(true);
            buttonObjs[i] = buttonBtns[i].gameObject;

            var iField = buttonBtns[i].transform.Find( "ImageField" );
            // Buttons without an ImageField child keep a null entry, which both Show paths check
            // before use.
            if( iField != null ) {
                buttonImgs[i] = new ImageField( iField );
            }
        }
    }

    public bool active => popupDialog.gameObject.activeSelf;

    public void Hide( int result = 0 )
    {
        popupDialog.DismissWithResult(result);
    }
    
    public void Show( string header, string message, Sprite image, bool sdf, System.Action<int> result, params string[] options )
    {
        if( headerObj != null ) {
            // The header is hidden for null or empty text, but the text is still assigned.
            headerObj.SetActive( !string.IsNullOrEmpty( header ) );
            headerTxt.text = header;
        }

        if( messageText != null ) {
            messageText.text = message;
        }

        messageImg.Set( image, sdf );

        // Buttons past options.Length are hidden: three buttons and two options show buttons 0 and
        // 1 only, and options beyond the button count are dropped. Button images are cleared each
        // time so icons from an earlier popup do not remain.
        for( int i = 0; i < buttonObjs.Length; ++i ) {
            if( i < options.Length )
                buttonTxts[i].text = options[i];

            buttonObjs[i].SetActive( i < options.Length );
            
            if( buttonImgs[i] != null ) {
                buttonImgs[i].Clear();
            }
        }

        popupDialog.Show( result );
    }
    
    public void Show( string header, string message, System.Action<int> result, params string[] options )
    {
        Show( header, message, null, false, result, options );
    }

    public void Show( DraranorMessages.Popup popup )
    {
        Show( popup, null );
    }

    public void Show( DraranorMessages.Popup popup, System.Action<int> onClosedCallback )
    {
        string head = popup.GetHead();
        string message = popup.GetBody();
        // A result index inside popup.buttons whose button has an action runs that action; any
        // other result, such as -1, an index past the end or a button without an action, runs
        // onAbort instead. onClose and then onClosedCallback run after either branch.
        System.Action<int> callback = (int res) => {
            if( res > -1 && popup.buttons != null && res < popup.buttons.Length && popup.buttons[res].action != null ) {
                popup.buttons[res].action.Invoke();
            } else if( popup.onAbort != null ) {
                popup.onAbort.Invoke();
            }

            if( popup.onClose != null ) {
                popup.onClose.Invoke();
            }

            if( onClosedCallback != null ) {
                onClosedCallback.Invoke(res);
            }
        };
        // Each button label goes through Translation.Str before becoming button text, keeping the
        // same order as popup.buttons.
        var buttons = System.Array.ConvertAll( popup.buttons, button => Translation.Str(button.label) );

        // The image is passed as null so the slot starts hidden; the icon is filled in below once
        // a sprite arrives.
        Show( head, message, null, popup.icon.sdf, callback, buttons );

        if( !string.IsNullOrEmpty( popup.icon.url ) ) {
            DraranorMessages.imageCache.FetchSprite( popup.icon.url, (Sprite sprite) => {
                if( this == null )
                    return;

                messageImg.Set( sprite, popup.icon.sdf );
            } );
        } else {
            messageImg.Clear();
        }

        // Bounded by both the popup's buttons and the cached button objects, so extra popup
        // buttons get no image.
        for( int i = 0; i < popup.buttons.Length; ++i ) {
            if( i >= buttonBtns.Length )
                break;
            
            if( buttonImgs[i] == null || !popup.buttons[i].hasImage )
                continue;

            if( !string.IsNullOrEmpty( popup.buttons[i].image.url ) ) {
                // A for loop shares one i across iterations, so idx gives each callback its own
                // index instead of the final value of i.
                int idx = i;
                DraranorMessages.imageCache.FetchSprite( popup.buttons[idx].image.url, (Sprite sprite) => {
                    if( this == null )
                        return;

                    buttonImgs[idx].Set( sprite, popup.buttons[idx].image.sdf );
                } );
            } else {
                buttonImgs[i].Clear();
            }
        }
    }
}

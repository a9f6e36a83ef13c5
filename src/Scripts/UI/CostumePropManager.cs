/*
 * Shows the preview child that matches the current crash effect and object trail. Children are
 * looked up by enum name in Awake. Calls to UpdateState that arrive before Awake are stored and
 * applied once the previews exist.
 */
using UnityEngine;

public class CostumePropManager : MonoBehaviour {
    private CrashEffect.Effect lastCE = CrashEffect.Effect.None;
    private ObjectTrail.Trail lastOT = ObjectTrail.Trail.None;

    private GameObject[] CEPreviews;
    private GameObject[] OTPreviews;

    private bool bInited;

    private void Awake() {
        Transform table = transform.Find("CrashEffectsPreview");
        CEPreviews = new GameObject[table.childCount];
        for(int i = 0; i < table.childCount; ++i) {
            // Child i maps to crash effect value i+1, so a value of 0 activates no child. Every
            // name must exist, or accessing gameObject throws.
            string name = ((CrashEffect.Effect)(i + 1)).ToString();
            CEPreviews[i] = table.Find(name).gameObject;
        }

        table = transform.Find("ObjectTrailPreview");
        OTPreviews = new GameObject[table.childCount];
        for(int i = 0; i < table.childCount; ++i) {
            // Unlike crash effects, trail child i maps directly to trail value i.
            string name = ((ObjectTrail.Trail)(i)).ToString();
            OTPreviews[i] = table.Find(name).gameObject;
        }

        SetCrashEffect(lastCE);
        SetObjectTrail(lastOT);

        bInited = true;
    }

    private void SetCrashEffect(CrashEffect.Effect CE) {
        for(int i = 0; i < CEPreviews.Length; ++i) {
            bool bActive = i == (int)CE - 1;
            CEPreviews[i].SetActive(bActive);
        }

        lastCE = CE;
    }

    private void SetObjectTrail(ObjectTrail.Trail OT) {
        for(int i = 0; i < OTPreviews.Length; ++i) {
            bool bActive = i == (int)OT;
            OTPreviews[i].SetActive(bActive);
        }

        lastOT = OT;
    }

    public void UpdateState(CrashEffect.Effect CE, ObjectTrail.Trail OT) {
        // Before Awake finishes, only the requested values are stored.
        if(!bInited) { lastCE = CE; lastOT = OT; return; }
        if(CE != lastCE) { SetCrashEffect(CE); }
        if(OT != lastOT) { SetObjectTrail(OT); }
    }
}

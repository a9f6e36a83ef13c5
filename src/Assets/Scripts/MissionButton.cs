/*
 * Picks one of three badges for a missions button, or none, by switching child objects found by
 * name. A prize badge shows when a reward is owed, a "new" badge when missions are due, and
 * otherwise a counter of remaining missions. The choice is re-made on enable and on each
 * MissionsSystem event the button listens to while it is enabled.
 */
using UnityEngine;
using UnityEngine.UI;

public class MissionButton : MonoBehaviour
{
    Text counterText;

    GameObject counterObj;
    GameObject prizeObj;
    GameObject newObj;

    void Awake()
    {
        Transform xform = transform;

        counterObj = xform.Find("Counter").gameObject;
        prizeObj = xform.Find("Prize").gameObject;
        newObj = xform.Find("New").gameObject;

        // Passing true also searches inactive children, so the Text is found even when Counter
        // starts inactive.
        counterText = counterObj.GetComponentInChildren<Text>(true);
    }

    void OnEnable()
    {
        Refresh();

        MissionsSystem.onProcess += Refresh;

        MissionsSystem.onRewardOffered += Refresh;
        MissionsSystem.onRewardOwed += Refresh;
        MissionsSystem.onRewardOwedAwarded += Refresh;
    }

    void OnDisable()
    {
        // Every handler added in OnEnable is removed here, so a disabled button stops refreshing.
        MissionsSystem.onProcess -= Refresh;

        MissionsSystem.onRewardOffered -= Refresh;
        MissionsSystem.onRewardOwed -= Refresh;
        MissionsSystem.onRewardOwedAwarded -= Refresh;
    }

    void Refresh()
    {
        // Branch order sets the priority: an owed prize outranks the new badge, and the new badge
        // outranks the counter.
        if (MissionsSystem.RewardOwed())
        {
            counterObj.SetActive(false);
            prizeObj.SetActive(true);
            newObj.SetActive(false);
        }
        else if (!MissionsSystem.HasHadMissionsAssignedBefore() || MissionsSystem.HasHadMissionsAssignedBefore() && MissionsSystem.GetTimeSinceAssignedMissionsLast().Days >= 1)
        {
            // This branch runs when missions were never assigned or at least one whole day has
            // passed. TimeSpan.Days counts only whole days, so 23h59m still reads 0.
            counterObj.SetActive(false);
            prizeObj.SetActive(false);
            newObj.SetActive(true);
        }
        else if(MissionsSystem.GetTimeSinceAssignedMissionsLast().Days < 1 && MissionsSystem.GetAssignedMissionsRemaining() > 0)
        {
            // The counter shows only within a day of assignment while missions remain. Zero
            // remaining falls through to the final branch, which hides all badges.
            counterObj.SetActive(true);
            prizeObj.SetActive(false);
            newObj.SetActive(false);

            counterText.text = MissionsSystem.GetAssignedMissionsRemaining().ToString();
        }
        else
        {
            counterObj.SetActive(false);
            prizeObj.SetActive(false);
            newObj.SetActive(false);
        }
    }
}

/*
 * Displays one mission row: name, description, progress fill and percentage, and a completion
 * marker. SetValues may run before or after Awake has looked up the child UI. bSet and bInited
 * record each side, and whichever runs second calls ApplyValues, so the row is filled in either
 * order.
 */
using UnityEngine;
using UnityEngine.UI;

public class MissionStub : MonoBehaviour
{
    Text nameTxt;
    Text descriptionTxt;
    Text progressTxt;
    Text rewardQtyTxt;

    Image missionImg;
    Image progressFillImg;

    GameObject complete;

	// input
	public string id_;
	string name_;
	string description_;
    float completeness_;
    
    string[] rewards_;
    int[] qtys_;

    Sprite mission_;

	bool bInited;
	bool bSet;
	
    public void SetValues(string id, string name, string description, float completeness, string[] rewards, int[] qtys, Sprite mission)
    {
        id_ = id;

        name_ = name;
        description_ = description;
        completeness_ = completeness;

        rewards_ = rewards;
        qtys_ = qtys;

        mission_ = mission;

        bSet = true;

		// If Awake has not run yet, the values are only stored, and Awake applies them.
		if(bInited)
			ApplyValues();
    }

    void Awake()
    {
        nameTxt = transform.Find("Text/Name").GetComponent<Text>();
        descriptionTxt = transform.Find("Text/Description").GetComponent<Text>();

        missionImg = transform.Find("Icon").GetComponent<Image>();

        progressFillImg = transform.Find("Progress/Color/Fill").GetComponent<Image>();

        progressTxt = transform.Find("Progress/Text").GetComponent<Text>();

        rewardQtyTxt = transform.Find("Reward/Text").GetComponent<Text>();

        complete = transform.Find("Complete").gameObject;

		bInited = true;

		if(bSet)
			ApplyValues();
    }

    void ApplyValues()
    {
        progressFillImg.fillAmount = completeness_;
        // The cast truncates, so 0.999 shows as "99%".
        progressTxt.text = ((int)(completeness_ * 100))+"%";

        nameTxt.text = name_;
        descriptionTxt.text = description_;

        // The reward quantity text is always hidden.
        rewardQtyTxt.gameObject.SetActive(false);

        // A ratio of 1 or more shows the complete marker.
        complete.SetActive(completeness_ >= 1.0f);

        // A null sprite keeps the icon already on the template.
        if (mission_ != null)
        {
            missionImg.sprite = mission_;
        }
    }
}

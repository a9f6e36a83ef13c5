/*
 * LeaderboardEntry looks up its button and text fields by child path and fills the name, distance
 * and rank text from a ReplayMetaData before showing its row. LeaderboardsScreen declares no
 * members.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class LeaderboardEntry : MonoBehaviour
{
    /// <summary>
    /// NonSerialized, so these fields are always found by AssignFields and never taken from the
    /// inspector.
    /// </summary>
    [NonSerialized]
    public Text nameText;
    [NonSerialized]
    public Text rankText;
    [NonSerialized]
    public Text distanceText;
    [NonSerialized]
    public Button button;
    ReplayMetaData replay;

    void Start()
    {
        AssignFields();
        button.onClick.AddListener(() => {});
    }

    public void Setup(ReplayMetaData metadata)
    {
        replay = metadata;
        enabled = true;
        // Setup may run before Start, so the fields are looked up here as well; Start looks them
        // up again.
        AssignFields();
        nameText.text = replay.GetName();
        distanceText.text = replay.GetDistance();
        rankText.text = replay.GetRank();
        gameObject.SetActive(true);
    }

    void AssignFields()
    {
        Transform root = transform;
        button = root.Find("SocialButton").GetComponent<Button>();
        nameText = root.Find("Name").GetComponent<Text>();
        rankText = root.Find("Rank").GetComponent<Text>();
        distanceText = root.Find("Distance").GetComponent<Text>();
    }
}

public class LeaderboardsScreen : MonoBehaviour
{ }

using UnityEngine;

// Base data set of map milestone node.
[System.Serializable]
public class MapMilestone
{
    // Type enum for the map milestone.
    public enum Type
    {
        /// <summary>
        /// NONE has no case in UnlockNode, so unlocking it does nothing.
        /// </summary>
        NONE = -1,
        Coins,
        Costume,
        Vehicle,
        Shields,
        Armor,
        LMG,
        Rockets
    };

    // Distance in miles needed to unlock milestone.
    public int unlockDistance;
    // Value for the milestone.
    public string value;
    // Type of milestone reward.
    public Type type;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="_value">Milestone reward value.</param>
    /// <param name="_nodeType">Milestone type.</param>
    /// <param name="_unlockDistance">Distance required to unlock Milestone in miles.</param>
    public MapMilestone(string _value, Type _nodeType, int _unlockDistance)
    {
        value = _value;
        type = _nodeType;
        unlockDistance = _unlockDistance;
    }

    /// <summary>
    /// Unlock the Milestone.
    /// </summary>
    public void UnlockNode()
    {
        // When parsing fails, TryParse sets valueInt to 0, so a numeric reward with a non-numeric
        // value grants 0.
        int valueInt = 0;
        // Numeric rewards use the parsed value, costumes and vehicles use the raw value.
        int.TryParse(value, out valueInt);
        switch (type)
        {
            case Type.Coins:
                {
                    // Milestone colelcted coins.
                    GameData.AddMilestoneCoins(valueInt);
                }
                break;

            case Type.Costume:
                {
                    // Find milestone costume.
                    GameData.SetCostumeUnlocked(CostumeInfoSet.instance.GetIndex(value));
                }
                break;

            case Type.Vehicle:
                {
                    // Find milestone vehicle.
                    GameData.SetVehicleUnlocked(VehicleInfoSet.instance.GetIndex(value));
                }
                break;

            case Type.Shields:
            {
                    // Give user shields.
                    GameData.AddShieldsFromMilstone(valueInt);
                }
                break;
            case Type.Armor:
                {
                    // Give user armor.
                    GameData.AddArmorFromMilstone(valueInt);
                }
                break;
            case Type.LMG:
                {
                    // Give user LMGs.
                    GameData.AddLMGsFromMilstone(valueInt);
                }
                break;
            case Type.Rockets:
                {
                    // Give user Rockets.
                    GameData.AddRocketsFromMilstone(valueInt);
                }
                break;
        }
    }
}

/// <summary>
/// Info set for map milestones.
/// </summary>
[CreateAssetMenu(fileName = "MapMilestones")]
public class MapMilestoneInfoSet : ScriptableObject
{
    /// <summary>
    /// The lookups below treat data as non-empty and sorted by ascending unlockDistance.
    /// </summary>
    public MapMilestone[] data;

    // Singleton
    static private MapMilestoneInfoSet _instance = null;
    static public MapMilestoneInfoSet instance
    {
        get
        {
            if (_instance == null)
            {
                // Loaded lazily on first access; it stays null if the asset is absent from
                // Resources.
                _instance = Resources.Load<MapMilestoneInfoSet>(Global.ResourceRoot + "/MapMilestones");
            }
            return _instance;
        }
    }

    #region FUNCTIONS
    /// <summary>
    /// Get the next milestone to achieve.
    /// </summary>
    /// <param name="distance">Current distance in miles.</param>
    /// <returns></returns>
    public MapMilestone GetNextMilestone(float distance)
    {
        // Returns the first milestone still ahead of distance, or null once all have been passed.
        // This relies on ascending order.
        for (int i=0; i < data.Length; i++)
        {
            if (distance < data[i].unlockDistance)
                return data[i];
        }

        return null;
    }

    /// <summary>
    /// Get all the milestones within range.
    /// </summary>
    /// <param name="start">Start of the range in miles.</param>
    /// <param name="end">End of the range in miles.</param>
    /// <returns>Milestone.</returns>
    public MapMilestone[] GetMilestonesInRange(float start, float end)
    {
        // FindAll keeps the order of data.
        return System.Array.FindAll(data, hitchhiker => MathS.Within(hitchhiker.unlockDistance, start, end));
    }

    /// <summary>
    /// Unlock map milestone at index (int).
    /// </summary>
    /// <param name="index">Index of milestone to unlock.</param>
    public void UnlockNode(int index)
    {
        // There is no bounds check, so index must be valid for data.
        data[index].UnlockNode();
    }

    /// <summary>
    /// Is there a milestone unlock availble? We compare travelled distance to unlocked distance.
    /// </summary>
    /// <returns>Boolean value, true for value unlock available.</returns>
    public bool MileStoneUnlockReady()
    {
        float travelledDist = GameData.GetTravelledDistanceTotal();
        float unlockedDist = GameData.GetAppliedDistanceTotal();

        // We unlocked all milestones, return. No need to run loop.
        if (unlockedDist > data[data.Length - 1].unlockDistance)
            return false;

        // Ready when a milestone lies strictly between applied and travelled distance; e.g.
        // applied 10, travelled 30 and a milestone at 20 give true. Equal distances do not count.
        for (int i = 0; i < data.Length; i++)
        {
            if (unlockedDist < data[i].unlockDistance)
            {
                if (travelledDist > data[i].unlockDistance)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// How many miles until next milestone is unlocked.
    /// </summary>
    /// <returns>Duh.</returns>
    public float GetDistanceToNextMilestone()
    {
        float travelledDist = GameData.GetTravelledDistanceTotal();
        // Below the first milestone lastIndex is 0, so the early return gives the distance to
        // data[0]; e.g. first milestone 50, travelled 20 gives 30.
        int lastIndex = GetIndexOfLastUnlockedMilestone();

        // Did we even unlock first milestone? We should return the distance to first milestone.
        if (travelledDist < data[0].unlockDistance)
            return data[lastIndex].unlockDistance - travelledDist;

        // Past the last milestone nothing is left, so the result is 0.
        if (lastIndex >=  data.Length - 1)
            return 0f;

        // E.g. next milestone at 150 and travelled 120 gives 30.
        return data[lastIndex + 1].unlockDistance - travelledDist;
    }

    /// <summary>
    /// Returns the index of the last unlocked milestone.
    /// </summary>
    /// <returns>Int, index of last unlocked milestone.</returns>
    public int GetIndexOfLastUnlockedMilestone()
    {
        float travelledDist = GameData.GetTravelledDistanceTotal();

        // Index 0 is never tested and is the fallback, so 0 is returned both when only the first
        // milestone is reached and when none is. Entries with unlockDistance 0 or less are
        // skipped.
        for (int i = data.Length - 1; i > 0; i--)
        {
            if (data[i].unlockDistance > 0)
            {
                if (travelledDist >= data[i].unlockDistance)
                {
                    return i;
                }
            }
        }

        return 0;
    }

    /// <summary>
    /// Clears the singleton value, so we get fresh data next level load.
    /// </summary>
    private void OnDestroy()
    {
        // Clears only when this asset is the cached one, so destroying a different instance keeps
        // the cache.
        if (_instance == this)
            _instance = null;
    }
    #endregion
}

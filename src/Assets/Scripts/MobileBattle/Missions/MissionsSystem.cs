/*
 * Tracks player stats, achievement sets, daily assigned missions, ranks and offered or owed reward
 * sets, using a JSON config and a saved per-user binary record. Awake loads the bundled config,
 * the user file and starts a download; a newer downloaded config is held in nextConfig and swapped
 * in during Update. Callers queue stat changes with AddStatMod, ApplyStatMods folds them into user
 * stats and their suffixed companions, and Process then resets expired set records, checks
 * conditions against stat bases captured at assignment, fires completion and rank-up events and
 * moves an offered reward to owed once the assigned missions are done. Completion stubs carry
 * grant callbacks that are held back while a round is active and released by EndRound. Almost all
 * state is static, so Awake must run before any static API is called.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Globalization;
using UnityEngine;
using MiniJSON;


/// <summary>
/// Singleton MonoBehaviour: the instance field is set in Awake and used only to reach the protected
/// virtual hooks, which a subclass overrides to report stats and grant items. All other state is
/// static and is shared by the static API.
/// </summary>
public class MissionsSystem : MonoBehaviour
{
    ////
    // Internal data structures

    //// Reward database schema, describes which item rewards are available to which players
    private class Rank : System.Object
    {
        public string id_;          // the ID string for this rank
        public string title_;       // the title of this rank
        public string desc_;        // the description for this rank
        public string stat_;        // the player may rank up when this stat reaches a certain value
        public long value_;         // this is the value the stat must reach
        public string rewardId_;    // this is the ID of the item for an item reward if they rank up
        public long qty_;           // the quantity of the item for an item reward if they rank up
        public string image_;       // a texture resource for displaying an icon
        /// <summary>
        /// Scales the single 'reward' quantity of an achievement for this rank when Achievement's
        /// constructor expands it per rank. Example: qty 10 with multiplier 1.5 gives 15, and 2.7
        /// gives 27 after the long cast truncates.
        /// </summary>
        public double multiplier = 1;   // modify stock achievement rewards

        public Rank() { }

        /// <summary>
        /// Reads one entry of the config 'ranks' list. Keys that are missing leave fields at their
        /// defaults, except title and desc, which fall back to 't9n:rank.&lt;id&gt;.title' and
        /// '.desc' keys that GetText later passes to Translation. Numeric keys are cast straight to
        /// long, so a value parsed as a double throws here.
        /// </summary>
        public Rank(IDictionary<string, System.Object> dict)
        {
            System.Object v;

            if (dict.TryGetValue("id", out v))
                id_ = (string)v;

            if (dict.TryGetValue("title", out v))
                title_ = (string)v;
            else
                title_ = string.Format("t9n:rank.{0}.title", id_);

            if (dict.TryGetValue("desc", out v))
                desc_ = (string)v;
            else
                desc_ = string.Format("t9n:rank.{0}.desc", id_);

            if (dict.TryGetValue("stat", out v))
                stat_ = (string)v;

            if (dict.TryGetValue("value", out v))
                value_ = (long)v;

            if (dict.TryGetValue("rewardId", out v))
                rewardId_ = (string)v;

            if (dict.TryGetValue("qty", out v))
                qty_ = ((long)v);

            if (dict.TryGetValue("image", out v))
                image_ = (string)v;

            // The JSON parser may yield either a double or a long, so both are accepted; a value
            // of any other type leaves the default multiplier of 1.
            if (dict.TryGetValue("multiplier", out v))
            {
                if (v is double)
                    multiplier = (double)v;
                if (v is long)
                    multiplier = (long)v;
            }
        }
    };

    /// <summary>
    /// Plain id and title pair from the config 'rewards' list. ToDictionary writes back the same
    /// two keys the constructor reads.
    /// </summary>
    private class Reward : System.Object
    {
        public string id_;
        public string title_;

        public Reward() { }

        public Reward(IDictionary<string, System.Object> dict)
        {
            System.Object v;

            if (dict.TryGetValue("id", out v))
                id_ = (string)v;

            if (dict.TryGetValue("title", out v))
                title_ = (string)v;
        }

        public IDictionary<string, System.Object> ToDictionary()
        {
            Dictionary<string, System.Object> dict = new Dictionary<string, System.Object>();

            dict["id"] = id_;
            dict["title"] = title_;

            return dict;
        }
    };

    /// <summary>
    /// Named bundle of rewards for the offered and owed reward flow. User stores only the id and
    /// looks the set up again in the current config on each read. Both keys are read with the
    /// indexer, so a missing 'id' or 'rewards' throws KeyNotFoundException, unlike the optional
    /// keys read elsewhere.
    /// </summary>
    private class RewardSet : System.Object
    {
        public List<AchReward> rewards;
        public string id;

        public RewardSet(IDictionary<string, System.Object> dict)
        {
            id = (string)dict["id"];
            IList<object> rewardList = (IList<System.Object>)dict["rewards"];

            rewards = new List<AchReward>(rewardList.Count);
            
            foreach (System.Object reward in rewardList)
            {
                rewards.Add(new AchReward((IDictionary<string, System.Object>)reward));
            }
        }
    };

    /// <summary>
    /// One configured group of achievements that share an availability window and a reset rule.
    /// Process uses starts_, ends_ and recurs_ to decide when the user's record for the set is
    /// created and when it is discarded.
    /// </summary>
    private class AchievementSet : System.Object
    {
        public string id_;          // the ID string for this set of achievements
        public string name_;        // the name of this set of achievements
        public DateTime starts_;    // the UTC date when this achievement set will be available
        public DateTime ends_;      // the UTC date when this achievement will no longer be available
        public Recurs recurs_;      // the recurrence period of the achievement
        /// <summary>
        /// -1 means unlimited: every achievement in the set is evaluated at once. Any other value
        /// makes the set a mission pool, where RefreshActiveMissions keeps at most this many
        /// achievements assigned and Process evaluates only those.
        /// </summary>
        public int activeCount_ = -1;
        public bool    activeLimited { get { return activeCount_ != -1; } }

        public List<Achievement> achievements_; // the achievements in this set

        public AchievementSet()
        {
            achievements_ = new List<Achievement>();
        }

        public AchievementSet(IDictionary<string, System.Object> dict, Config config)
        {
            achievements_ = new List<Achievement>();

            System.Object v;

            if (dict.TryGetValue("id", out v))
                id_ = (string)v;

            if (dict.TryGetValue("name", out v))
                name_ = (string)v;

            // If the text fails to parse, TryParse leaves starts_ at DateTime.MinValue, the same
            // as an absent key, so the set counts as already started.
            if (dict.TryGetValue("starts", out v))
                DateTime.TryParse((string)v, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out starts_);
            else
                starts_ = DateTime.MinValue;

            // Unlike an absent key, text that fails to parse leaves ends_ at DateTime.MinValue, so
            // the set is outside its window at every current time.
            if (dict.TryGetValue("ends", out v))
                DateTime.TryParse((string)v, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out ends_);
            else
                ends_ = DateTime.MaxValue;

            // Enum.Parse matches member names and throws on a name that is not a Recurs member,
            // which aborts the whole config setup.
            if (dict.TryGetValue("recurs", out v))
                recurs_ = (Recurs)Enum.Parse(typeof(Recurs), (string)v);
            else
                recurs_ = Recurs.Never;

            // Either numeric form is accepted; a double such as 3.0 truncates to 3, and a value of
            // any other type keeps -1, leaving the set unlimited.
            if (dict.TryGetValue("number-active", out v))
            {
                if (v is double)
                    activeCount_ = (int)(double)v;
                else if (v is long)
                    activeCount_ = (int)(long)v;
            }

            if (dict.TryGetValue("achievements", out v))
            {
                achievements_ = new List<Achievement>();
                // Each entry must be a Dictionary<string, object>, or the foreach cast throws. The
                // config is passed on so that achievements can expand rank-based rewards from the
                // ranks that are already parsed.
                foreach (Dictionary<string, System.Object> dictAch in (IList<System.Object>)v)
                    achievements_.Add(new Achievement(dictAch, config));
            }
        }
    };

    /// <summary>
    /// One configured achievement or mission: the conditions that must all hold and the per-rank
    /// rewards granted by its completion stub.
    /// </summary>
    private class Achievement : System.Object
    {
        public string id_;          // the ID string for this
        public string title_;       // the title of the achievement
        public string desc_;        // a description of the achievement
        public List<Condition> conditions_;     // the condition(s) which must be satisfied for the achievement

        public List<AchReward> rewards_;     // the reward(s) for becoming the rank specified in one of the rewards
        public string  image_;      // a texture resource for displaying an icon
        /// <summary>
        /// False both for the default constructor, which leaves the list null, and for an empty
        /// list, which the JSON constructor produces when neither reward key yields an entry.
        /// </summary>
        public bool    hasRewards { get { return rewards_ != null && rewards_.Count > 0; } }

        public Achievement()
        {
            conditions_ = new List<Condition>();
            rewards_ = null;
        }

        /// <summary>
        /// Title and desc fall back to 't9n:ach.&lt;id&gt;.title' and '.desc' keys, just as Rank
        /// does, so a config can leave the text to Translation.
        /// </summary>
        public Achievement(IDictionary<string, System.Object> dict, Config config)
        {
            conditions_ = new List<Condition>();
            rewards_ = new List<AchReward>();

            System.Object v;

            if (dict.TryGetValue("id", out v))
                id_ = (string)v;

            if (dict.TryGetValue("title", out v))
                title_ = (string)v;
            else
                title_ = string.Format("t9n:ach.{0}.title", id_);

            if (dict.TryGetValue("desc", out v))
                desc_ = (string)v;
            else
                desc_ = string.Format("t9n:ach.{0}.desc", id_);

            // An achievement with no 'conditions' key has zero conditions, and Process then marks
            // it complete on the first pass in which the set is active.
            if (dict.TryGetValue("conditions", out v))
            {
                foreach (System.Object o in (IList<System.Object>)v)
                    conditions_.Add(new Condition((IDictionary<string, System.Object>)o));
            }

            // A 'rewards' list with explicit rankId entries takes priority; the single 'reward'
            // object is only read when that list is absent.
            if (dict.TryGetValue("rewards", out v))
            {
                rewards_ = new List<AchReward>();

                foreach (System.Object o in (IList<System.Object>)v)
                    rewards_.Add(new AchReward((IDictionary<string, System.Object>)o));
            }
            else if (dict.TryGetValue("reward", out v))
            {
                rewards_ = new List<AchReward>();

                IDictionary<string, System.Object> map = (IDictionary<string, System.Object>)v;

                System.Object whatev;

                // A missing qty or rewardId defaults to 0 or to an empty string, so an incomplete
                // 'reward' object still yields one zero-quantity entry per rank.
                long qty = 0;
                if (map.TryGetValue("qty", out whatev))
                    qty = (long)whatev;

                string rewardId = string.Empty;
                if (map.TryGetValue("rewardId", out whatev))
                    rewardId = (string)whatev;

                // Relies on config.ranks_ being filled already, which Config.Setup ensures by
                // reading 'ranks' before 'achSets'. With no ranks the list stays empty and
                // hasRewards is false.
                if (config.usingRanks)
                {
                    for (int index = 0, count = config.ranks_.Count; index < count; index++)
                    {
                        // One entry for each rank, with the quantity scaled by that rank's
                        // multiplier. Example: qty 10 and ranks with multipliers 1 and 2 give
                        // (rank0, id, 10) and (rank1, id, 20).
                        rewards_.Add(new AchReward(config.ranks_[index].id_, rewardId, (long)(qty * config.ranks_[index].multiplier)));
                    }
                }
            }

            if (dict.TryGetValue("image", out v))
                image_ = (string)v;
            else
                image_ = string.Empty;
        }
    };

    /// <summary>
    /// Parsed by name from each condition's 'comparison' text and written back by name in
    /// Condition.ToDictionary. Process and CreateAchievementStubs both switch over every member.
    /// </summary>
    private enum Comparison
    {
        Equal           = 0,
        NotEqual        = 1,
        Greater         = 2,
        GreaterEqual    = 3,
        Less            = 4,
        LessEqual       = 5
    }

    /// <summary>
    /// Process has reset cases only for Daily, Weekly, Monthly and OnCompletion. A set with Never,
    /// Once or Manually keeps its user record until its ends_ time passes.
    /// </summary>
    private enum Recurs
    {
        Never           = 0,
        OnCompletion    = 1,
        Once            = 2,
        Daily           = 3,
        Weekly          = 4,
        Monthly         = 5,
        Manually        = 6
    }

    /// <summary>
    /// In ApplyStatMods, Set overwrites and Add accumulates; a stat seen for the first time takes
    /// the amount as its value under either op.
    /// </summary>
    internal enum StatOp
    {
        Set             = 0,
        Add             = 1
    }

    /// <summary>
    /// One test of a user stat against value_. Process compares the raw value for suffixed stats
    /// (_per_round, _days, _day_streak) and the growth since the recorded base for all other stats.
    /// </summary>
    private class Condition : System.Object
    {
        public string stat_;
        public Comparison comparison_;
        public long value_;

        public Condition() { }

        public Condition(IDictionary<string, System.Object> dict)
        {
            System.Object v;

            if (dict.TryGetValue("stat", out v))
                stat_ = (string)v;

            // An absent 'comparison' key leaves Equal, the enum's zero value.
            if (dict.TryGetValue("comparison", out v))
                comparison_ = (Comparison)Enum.Parse(typeof(Comparison), (string)v);

            if (dict.TryGetValue("value", out v))
                value_ = (long)v;
        }

        /// <summary>
        /// Writes the same keys the constructor reads, with comparison as its member name, so the
        /// dictionary parses back to an equal condition.
        /// </summary>
        public IDictionary<string, System.Object> ToDictionary()
        {
            Dictionary<string, System.Object> dict = new Dictionary<string, System.Object>();

            dict["stat"] = stat_;
            dict["comparison"] = comparison_.ToString();
            dict["value"] = value_;

            return dict;
        }
    };

    /// <summary>
    /// One reward line. Inside an achievement, rankId_ decides which rank's player gets it when the
    /// completion callback runs; inside a RewardSet, AwardOwedReward ignores rankId_.
    /// </summary>
    private class AchReward : System.Object
    {
        public string rankId_;
        public string rewardId_;
        public long qty_;

        public AchReward() {}

        public AchReward(IDictionary<string, System.Object> dict)
        {
            System.Object v;

            if (dict.TryGetValue("rankId", out v))
                rankId_ = (string)v;

            if (dict.TryGetValue("rewardId", out v))
                rewardId_ = (string)v;

            if (dict.TryGetValue("qty", out v))
                qty_ = ((long)v);
        }

        /// <summary>
        /// Used when a single 'reward' object is expanded into one entry per rank.
        /// </summary>
        public AchReward(string rankId, string rewardId, long qty)
        {
            rankId_ = rankId;
            rewardId_ = rewardId;
            qty_ = qty;
        }

        public IDictionary<string, System.Object> ToDictionary()
        {
            Dictionary<string, System.Object> dict = new Dictionary<string, System.Object>();

            dict["rankId"] = rankId_;
            dict["rewardId"] = rewardId_;
            dict["qty"] = qty_;

            return dict;
        }
    }

    /// <summary>
    /// Public payload handed to the completion and rank-up events. title and desc are already run
    /// through GetText, and onComplete performs the item grant when a listener or the pending-queue
    /// flush invokes it.
    /// </summary>
    public class CompletionStubContainer
    {
        public CompletionStubContainer(string id, string title, string desc, string image, Action onComplete)
        {
            this.id         = id;
            this.title      = title;
            this.desc       = desc;
            this.image      = image;
            this.onComplete = onComplete;
        }

        public string id { get; private set; }          // the ID string for this
        public string title { get; private set; }       // the title of the achievement
        public string desc { get; private set; }        // a description of the achievement
        public string image { get; private set; }       // a texture resource for displaying an icon
        public Action onComplete { get; private set; }
    }

    /// <summary>
    /// Parsed form of one missions JSON document. A config is replaced as a whole, never edited in
    /// place: Awake builds the bundled one, and a downloaded one becomes config_ in Update.
    /// </summary>
    private class Config : System.Object
    {
        // configuration
        public List<Rank> ranks_;         // the list of ranks
        /// <summary>
        /// rewardSets stays null when the key is absent, and usingRewardSets then turns off the
        /// offered and owed reward logic in Process.
        /// </summary>
        public List<Reward> rewards_;     // the list of rewards

        // Takeover requires unique rewards per achievement
        public List<RewardSet> rewardSets;  

        public List<AchievementSet> achSets_;   // the list of achievements
        /// <summary>
        /// Process checks this list when a condition's stat has no user value yet, and Awake copies
        /// the bundled list into shippedStats.
        /// </summary>
        public List<string> stats_;       // a list of stats which will affect the outcome of the round

        /// <summary>
        /// Kept only by the string overload of Setup; a config built straight from a dictionary
        /// leaves it null.
        /// </summary>
        private string rawJson;
        /// <summary>
        /// A downloaded config replaces the current one only when this time is strictly later; an
        /// absent key gives MinValue.
        /// </summary>
        public DateTime lastUpdated_;
        /// <summary>
        /// Null means no bound. DownloadMissionsConfig accepts a config when the app version is at
        /// least minimumVersion and strictly below maximumVersion.
        /// </summary>
        public Version minimumVersion;
        public Version maximumVersion;

        /// <summary>
        /// ranks_ and rewards_ stay null until their keys appear, while achSets_ and stats_ start
        /// empty because Setup appends to them rather than replacing them.
        /// </summary>
        public Config()
        {
            ranks_ = null;
            rewards_ = null;
            achSets_ = new List<AchievementSet>();
            stats_ = new List<string>();
        }

        /// <summary>
        /// A config whose 'ranks' key holds an empty list counts as not using ranks, the same as a
        /// missing key.
        /// </summary>
        public bool usingRanks { get { return ranks_ != null && ranks_.Count > 0; } }
        public bool usingRewards { get { return rewards_ != null && rewards_.Count > 0; } }
        public bool usingRewardSets { get { return (rewardSets != null); } }

        /// <summary>
        /// Returns false only when the root is not a JSON object. The raw text is stored before the
        /// fields are parsed so that JsonStringMatches can compare a later download against it.
        /// </summary>
        public bool Setup(string jsonstring)
        {
            Dictionary<string, System.Object> dictRoot = Json.Deserialize(jsonstring) as Dictionary<string, System.Object>;
            if (dictRoot == null)
                return false;
            
            rawJson = jsonstring;

            return Setup(dictRoot);
        }

        /// <summary>
        /// DownloadMissionsConfig uses this to skip parsing when the downloaded text compares
        /// equal, by DraranorString.Compare, to the text this config was built from.
        /// </summary>
        public bool JsonStringMatches(string str)
        {
            return DraranorString.Compare(str, rawJson);
        }

        /// <summary>
        /// Fills the fields from a parsed root object; every key is optional.
        /// </summary>
        public bool Setup(IDictionary<string, System.Object> dict)
        {
            System.Object v;

            // Ranks must be read before 'achSets', because the Achievement constructor reads
            // ranks_ to expand a single reward into per-rank entries.
            if (dict.TryGetValue("ranks", out v))
            {
                ranks_ = new List<Rank>();

                foreach (Dictionary<string, System.Object> dictRank in (IList<System.Object>)v)
                    ranks_.Add(new Rank(dictRank));
            }
            
            if (dict.TryGetValue("rewards", out v))
            {
                rewards_ = new List<Reward>();

                foreach (Dictionary<string, System.Object> dictReward in (IList<System.Object>)v)
                    rewards_.Add(new Reward(dictReward));
            }

            if (dict.TryGetValue("rewardSets", out v))
            {
                rewardSets = new List<RewardSet>();

                foreach (Dictionary<string, System.Object> dictRewardSet in (IList<System.Object>)v)
                    rewardSets.Add(new RewardSet(dictRewardSet));
            }

            if (dict.TryGetValue("achSets", out v))
            {
                foreach (Dictionary<string, System.Object> dictAchSet in (IList<System.Object>)v)
                    achSets_.Add(new AchievementSet(dictAchSet, this));
            }

            // Each entry must be a string, or the foreach cast throws.
            if (dict.TryGetValue("stats", out v))
            {
                foreach (string s in (IList<System.Object>)v)
                    stats_.Add(s);
            }

            if (dict.TryGetValue("updated", out v))
                DateTime.TryParse((string)v, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out lastUpdated_);
            else
                lastUpdated_ = DateTime.MinValue;

            // A value that is not a string becomes null through 'as', and the Version constructor
            // then throws, as it also does for text that is not a dotted version.
            if (dict.TryGetValue("minimum-version", out v) && v != null)
                minimumVersion = new Version(v as string);
            else
                minimumVersion = null;

            if (dict.TryGetValue("maximum-version", out v) && v != null)
                maximumVersion = new Version(v as string);
            else
                maximumVersion = null;

            // Always true: a badly shaped document shows up as an exception from the casts above,
            // not as a false result.
            return true;
        }
    };

    /// <summary>
    /// One queued stat change. ApplyStatMods derives the _per_round, _days and _day_streak
    /// companion stats from name_.
    /// </summary>
    private class StatMod : System.Object
    {
        /* Enqueuing "stat changes" allows the system to incorporate the modified stat into mission processing according to its schedule
         *
         */

        public string name_;
        public StatOp op_;
        public long amount_;
    }


    ////
    // Private data

    //// User data structures, for saving and loading
    private class User : System.Object
    {
        /// <summary>
        /// Saved user progress. Save writes this constant first and the loading constructor checks
        /// it first; on a mismatch loading stops with empty dictionaries and uuid_ and rankId_ left
        /// null.
        /// </summary>
        private const uint Magic = 4195448832u;

        // persisted state
        public string uuid_;                        // a UUID to uniquely identify this user
        public string rankId_;                      // the rank of this user
        public long round_;                         // the number of rounds we've had so we can tell which round certain stats have happened on
        public bool roundActive_;                   // whether a round (gameplay) is currently active
        public Dictionary<string, UserStat> stats_; // the available stats and their values for this user
        public Dictionary<string, UserAchSet> achs_;// the available achievements and their meta for this user
        public DateTime lastProcessed_;
        /// <summary>
        /// MinValue is the marker for never having been assigned missions, which
        /// hasHadMissionsAssignedBefore tests.
        /// </summary>
        public DateTime lastAssignedMissions_ = DateTime.MinValue;

        /// <summary>
        /// Reward sets are saved by id; an empty string means none.
        /// </summary>
        private string rewardOfferedStr = string.Empty;
        private string rewardOwedStr = string.Empty;

        /// <summary>
        /// Resolved against the current config_ on every read, so an id that a newer config no
        /// longer contains reads as null. Assigning null stores an empty string.
        /// </summary>
        public RewardSet rewardOffered { 
            get { return config_.rewardSets.Find(set => set.id == rewardOfferedStr); }
            set { rewardOfferedStr = value != null ? value.id : string.Empty; }
        }
        /// <summary>
        /// Unlike rewardOffered, an empty id returns null at once without searching the config.
        /// </summary>
        public RewardSet rewardOwed           { 
            get { 
                if(string.IsNullOrEmpty(rewardOwedStr))
                    return null;
                
                return config_.rewardSets.Find(set => set.id == rewardOwedStr); 
            }
            set { rewardOwedStr = value != null ? value.id : string.Empty; }
        }
        public bool hasHadMissionsAssignedBefore {
            get { return lastAssignedMissions_ != DateTime.MinValue; }
        }

        // ctor
        public User()
        {
            // Format "N" gives 32 hex digits without hyphens. rankId_ is left null here, and Awake
            // assigns the starting rank.
            uuid_ = Guid.NewGuid().ToString("N");
            stats_ = new Dictionary<string, UserStat>();
            achs_ = new Dictionary<string, UserAchSet>();
        }

        // load
        public User(BinaryReader reader)
        {
            // Both dictionaries exist before any read, so a stream with the wrong marker or an
            // unknown version still yields a user with empty stats and achievements.
            stats_ = new Dictionary<string, UserStat>();
            achs_ = new Dictionary<string, UserAchSet>();

            // A stream that is too short makes ReadUInt32 throw, and Awake's load callback catches
            // that and builds a fresh user.
            uint magic = reader.ReadUInt32();
            if (magic != Magic)
                return;

            // Unknown version bytes match no case and leave the fields at their defaults.
            switch (reader.ReadByte())
            {
                case 1: LoadV1(reader); break;
                case 2: LoadV2(reader); break;
            }
        }

        /// <summary>
        /// Version 1 lacks lastAssignedMissions_ and the reward ids, which keep MinValue and empty
        /// strings.
        /// </summary>
        private void LoadV1(BinaryReader reader)
        {
            uuid_ = reader.ReadString();
            rankId_ = reader.ReadString();

            round_ = reader.ReadInt64();
            roundActive_ = reader.ReadBoolean();

            int count = reader.ReadInt32();
            for (int n = 0; n < count; n++)
            {
                string name = reader.ReadString();
                stats_[name] = new UserStat(reader);
            }

            count = reader.ReadInt32();
            for (int n = 0; n < count; n++)
            {
                string name = reader.ReadString();
                achs_[name] = new UserAchSet(reader);
            }

            // Saved as raw ticks and rebuilt with Kind set to Utc.
            lastProcessed_ = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
        }

        /// <summary>
        /// Reads exactly what Save_v2 writes, in the same order.
        /// </summary>
        private void LoadV2(BinaryReader reader)
        {
            uuid_ = reader.ReadString();
            rankId_ = reader.ReadString();

            round_ = reader.ReadInt64();
            roundActive_ = reader.ReadBoolean();

            int count = reader.ReadInt32();
            for (int n = 0; n < count; n++)
            {
                string name = reader.ReadString();
                stats_[name] = new UserStat(reader);
            }

            count = reader.ReadInt32();
            for (int n = 0; n < count; n++)
            {
                string name = reader.ReadString();
                achs_[name] = new UserAchSet(reader);
            }

            lastProcessed_ = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
            lastAssignedMissions_ = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);

            rewardOwedStr = reader.ReadString();
            rewardOfferedStr = reader.ReadString();
        }

        // save
        public void Save(BinaryWriter writer)
        {
            // Format: marker, version byte, then the version 2 body. The switch runs on a
            // constant, so version 2 is the only body ever written.
            writer.Write(Magic);

            const byte Version = 2;
            writer.Write(Version);

            switch (Version)
            {
                case 2: Save_v2(writer); break;
            }
        }
        
        private void Save_v2(BinaryWriter writer)
        {
            writer.Write(uuid_);
            // BinaryWriter.Write(string) rejects null, so rankId_ and the reward ids must be
            // non-null here; Awake gives fresh users a rank id, and the reward ids default to
            // empty.
            writer.Write(rankId_);

            writer.Write(round_);
            writer.Write(roundActive_);

            writer.Write(stats_.Count);
            foreach (KeyValuePair<string, UserStat> kv in stats_)
            {
                writer.Write(kv.Key);
                kv.Value.Save(writer);
            }

            writer.Write(achs_.Count);
            foreach (KeyValuePair<string, UserAchSet> kv in achs_)
            {
                writer.Write(kv.Key);
                kv.Value.Save(writer);
            }

            writer.Write(lastProcessed_.Ticks);
            writer.Write(lastAssignedMissions_.Ticks);

            // Owed is written before offered, the order LoadV2 reads them in.
            writer.Write(rewardOwedStr);
            writer.Write(rewardOfferedStr);
        }
    };

    /// <summary>
    /// The user's state for one achievement set: completed and in-progress achievements keyed by
    /// id, the assigned missions of a limited set, and the period stamp that recurring sets compare
    /// against.
    /// </summary>
    private class UserAchSet : System.Object
    {
        // if these don't match the stats state we need to save them and reset them
        public Dictionary<string, UserAch> completedAchs_;      // completed
        public Dictionary<string, UserAch> inProgressAchs_;     // in progress
        /// <summary>
        /// Holds the day, week or month number from RefreshDate at the time the record was created;
        /// Process discards the record when the current number differs.
        /// </summary>
        public long                        dayWeekMonth_;       // the day/week/month this stat record is valid for

        // if our achievement set is limited the user may have a set of options to complete (missions)
        public List<string> missions_;
        /// <summary>
        /// Counts missions completed within a rolling 24-hour window that starts at
        /// missionsCompletedDate; RefreshActiveMissions resets both and uses the count to cap new
        /// assignments.
        /// </summary>
        public int          missionsCompletedToday = 0;
        public DateTime     missionsCompletedDate = DateTime.UtcNow;

        public UserAchSet()
        {
            completedAchs_ = new Dictionary<string, UserAch>();
            inProgressAchs_ = new Dictionary<string, UserAch>();
            missions_ = new List<string>();

            missionsCompletedDate = DateTime.UtcNow;
        }

        // load
        public UserAchSet(BinaryReader reader)
        {
            // Versions 1 to 5 each add fields; any field a version lacks keeps the value set in
            // this constructor or at its declaration.
            completedAchs_ = new Dictionary<string, UserAch>();
            inProgressAchs_ = new Dictionary<string, UserAch>();
            missions_ = new List<string>();

            switch (reader.ReadByte())
            {
                case 1: LoadV1(reader); break;
                case 2: LoadV2(reader); break;
                case 3: LoadV3(reader); break;
                case 4: LoadV4(reader); break;
                case 5: LoadV5(reader); break;
            }
        }

        private void LoadV1(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            for (int n = 0; n < count; n++)
            {
                string statName = reader.ReadString();
                completedAchs_[statName] = new UserAch(reader);
            }

            // Version 1 stored the period stamp as a 32-bit value; it is widened to long here.
            dayWeekMonth_ = reader.ReadInt32();
        }

        private void LoadV2(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            for (int n = 0; n < count; n++)
            {
                string statName = reader.ReadString();
                completedAchs_[statName] = new UserAch(reader);
            }

            dayWeekMonth_ = reader.ReadInt64();
        }

        private void LoadV3(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            for (int n = 0; n < count; n++)
            {
                string statName = reader.ReadString();
                completedAchs_[statName] = new UserAch(reader);
            }

            // From version 3, in-progress records with their stat bases are stored after the
            // completed ones.
            count = reader.ReadInt32();
            for (int n = 0; n < count; n++)
            {
                string statName = reader.ReadString();
                inProgressAchs_[statName] = new UserAch(reader);
            }

            dayWeekMonth_ = reader.ReadInt64();
        }

        private void LoadV4(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            for (int n = 0; n < count; n++)
            {
                string statName = reader.ReadString();
                completedAchs_[statName] = new UserAch(reader);
            }

            count = reader.ReadInt32();
            for (int n = 0; n < count; n++)
            {
                string statName = reader.ReadString();
                inProgressAchs_[statName] = new UserAch(reader);
            }

            // From version 4, the list of assigned mission ids follows.
            count = reader.ReadInt32();
            for (int n = 0; n < count; n++)
            {
                string missionId = reader.ReadString();
                missions_.Add(missionId);
            }

            dayWeekMonth_ = reader.ReadInt64();
        }

        private void LoadV5(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            for (int n = 0; n < count; n++)
            {
                string statName = reader.ReadString();
                completedAchs_[statName] = new UserAch(reader);
            }

            count = reader.ReadInt32();
            for (int n = 0; n < count; n++)
            {
                string statName = reader.ReadString();
                inProgressAchs_[statName] = new UserAch(reader);
            }

            count = reader.ReadInt32();
            for (int n = 0; n < count; n++)
            {
                string missionId = reader.ReadString();
                missions_.Add(missionId);
            }

            // Version 5 stores this date as a UTC file time, the format Save writes with
            // ToFileTimeUtc, not as ticks.
            missionsCompletedDate = DateTime.FromFileTimeUtc(reader.ReadInt64());
            missionsCompletedToday = reader.ReadInt32();
            dayWeekMonth_ = reader.ReadInt64();
        }

        // save
        public void Save(BinaryWriter writer)
        {
            // Always writes version 5, with fields in the order LoadV5 reads them: completed, in
            // progress, missions, window date, daily count, period stamp.
            const byte version = 5;
            writer.Write(version);

            writer.Write(completedAchs_.Count);
            foreach (KeyValuePair<string, UserAch> kv in completedAchs_)
            {
                writer.Write(kv.Key);
                kv.Value.Save(writer);
            }

            writer.Write(inProgressAchs_.Count);
            foreach (KeyValuePair<string, UserAch> kv in inProgressAchs_)
            {
                writer.Write(kv.Key);
                kv.Value.Save(writer);
            }

            writer.Write(missions_.Count);
            for (int index = 0; index < missions_.Count; index++)
            {
                writer.Write(missions_[index]);
            }

            writer.Write(missionsCompletedDate.ToFileTimeUtc());
            writer.Write(missionsCompletedToday);
            writer.Write(dayWeekMonth_);
        }
    };

    /// <summary>
    /// Per-achievement user record. An in-progress record holds stat bases; a completed record,
    /// created fresh on completion, holds the completion time and no bases.
    /// </summary>
    private class UserAch : System.Object
    {
        /// <summary>
        /// Value of each unsuffixed stat at the moment the achievement was assigned or first
        /// evaluated. Progress is the current value minus this base, so earlier play does not
        /// count.
        /// </summary>
        public Dictionary<string, long> statBases_;
        public DateTime date_ = DateTime.MinValue;

        public UserAch()
        {
            statBases_ = new Dictionary<string, long>();
        }

        // load
        public UserAch(BinaryReader reader)
        {
            // Version 1 records have only the date; version 2 adds the stat bases.
            statBases_ = new Dictionary<string, long>();

            switch (reader.ReadByte())
            {
                case 1: LoadV1(reader); break;
                case 2: LoadV2(reader); break;
            }
        }

        private void LoadV1(BinaryReader reader)
        {
            date_ = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
        }

        private void LoadV2(BinaryReader reader)
        {
            date_ = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);

            int count = reader.ReadInt32();
            for (int n = 0; n < count; n++)
            {
                string name = reader.ReadString();
                statBases_[name] = reader.ReadInt64();
            }
        }

        // save
        public void Save(BinaryWriter writer)
        {
            // Writes version 2: ticks of date_ and then the base count followed by name and value
            // pairs.
            const byte version = 2;
            writer.Write(version);

            writer.Write(date_.Ticks);

            writer.Write(statBases_.Count);
            foreach (KeyValuePair<string, long> kv in statBases_)
            {
                writer.Write(kv.Key);
                writer.Write((Int64)kv.Value);
            }
        }
    };

    /// <summary>
    /// One saved stat value. Base stats and their _days and _day_streak companions stamp roundDay_
    /// with a day number, while _per_round companions stamp it with the user's round counter.
    /// </summary>
    internal class UserStat : System.Object
    {
        public long value_;
        public long roundDay_;  // when this stat was last processed, it's a value for a specified round

        /// <summary>
        /// Suffixes that ApplyStatMods appends to a stat name to create its companions; Process and
        /// the stub code compare suffixed stats by raw value instead of against a base.
        /// </summary>
        public const string PER_ROUND_SUFFIX = "_per_round";
		public const string FOR_DAYS_SUFFIX = "_days";
		public const string FOR_DAYS_STREAK_SUFFIX = "_day_streak";

		public UserStat()
        {
        }

        /// <summary>
        /// Only version 1 is known; any other byte leaves both fields at zero.
        /// </summary>
        public UserStat(BinaryReader reader)
        {
            byte version = reader.ReadByte();
            switch (version)
            {
                case 1: LoadV1(reader); break;
            }
        }

        private void LoadV1(BinaryReader reader)
        {
            value_ = reader.ReadInt64();
            roundDay_ = reader.ReadInt64();
        }

        public void Save(BinaryWriter writer)
        {
            const byte version = 1;
            writer.Write(version);

            writer.Write(value_);
            writer.Write(roundDay_);
        }
    };


    ////
    // Instance / startup
    public static MissionsSystem instance = null;

    /// <summary>
    /// Order matters: instance is set before any hook runs, and the config is parsed before the
    /// user is loaded so that a fresh user can take the first configured rank. Queued stat mods are
    /// not applied by the Process call at the end; Update applies them later.
    /// </summary>
    protected void Awake()
    {
        instance = this;
        LinkAnalytics();

        statMods_ = new Queue<StatMod>();

        // load the configuration and create a cache
        string jsonstring = LoadResourceJson(MissionsFilename);
        // Without the bundled resource no config is built and no download starts, so
        // patchContentExpires stays MinValue and patchExpired never triggers one later.
        if (!string.IsNullOrEmpty(jsonstring))
        {
            config_ = new Config();
            config_.Setup(jsonstring);

            // Snapshot of the stat names shipped with the app; CreateAchievementStubs hides
            // in-progress achievements whose stat is not in it.
            shippedStats = config_.stats_.ToArray();

            cache = new DownloadCache("missions", false);

            // Starts the asynchronous fetch; a newer config, if accepted, arrives through
            // nextConfig in Update.
            DownloadMissionsConfig();
        }

        string userFilename = Application.persistentDataPath + "/" + UserFileName;
        // The same .dat, .tmp and .old names are used by Save_. The callback returns false when
        // the stream cannot be read into a User, after putting a fresh user in place, and the
        // outer block also builds a fresh user when the load call reports failure.
        if (!Persist.LoadDataOrBackup(userFilename + ".dat", userFilename + ".tmp", userFilename + ".old",
            delegate (Stream s)
            {
                try
                {
                    BinaryReader reader = new BinaryReader(s);
                    user_ = new User(reader);
                }
                catch
                {
                    // A fresh user starts at the first configured rank, or with an empty rank id
                    // when the config has no ranks.
                    user_ = new User();
                    user_.rankId_ = config_.usingRanks ? config_.ranks_[0].id_ : string.Empty;

                    return false;
                }

                return true;
            }, true))
        {
                user_ = new User();
                user_.rankId_ = config_.usingRanks ? config_.ranks_[0].id_ : string.Empty;
        }

		// Queued, not applied: Update applies it once more than 3 seconds have passed since the
		// Process call below.
		AddStatMod("logged_in", StatOp.Add, 1);
        // Stats exposes this collection, built over the user's stat dictionary, to IncrementStat
        // and SetStat.
        statsCollection_ = new StatsCollection(user_.stats_);

        // First pass against the loaded user: drops expired set records and creates records for
        // sets currently in their window.
        Process();
    }

    /// <summary>
    /// Only raises a flag; Update performs the write through Save_ at the end of a frame, so
    /// several Save calls in one frame lead to a single write.
    /// </summary>
    public static void Save()
    {
        bSavingRequired = true;
    }

    /// <summary>
    /// The flag is cleared first. The user is serialized into memory and the finished bytes are
    /// then handed to Persist, so a failure while serializing happens before the file write starts.
    /// </summary>
    private static void Save_()
    {
        bSavingRequired = false;

        MemoryStream ms = new MemoryStream();
        using (BinaryWriter writer = new BinaryWriter(ms))
        {
            user_.Save(writer);

            byte[] data = new byte[ms.Length];
            ms.Position = 0;
            ms.Read(data, 0, (int)ms.Length);

            string userFilename = Application.persistentDataPath + "/" + UserFileName;
            Persist.SaveDataWithBackup(userFilename + ".dat", userFilename + ".tmp", userFilename + ".old",
                delegate (Stream s)
                {
                    s.Write(data, 0, data.Length);
                }, true);
        }
    }

    /// <summary>
    /// Empty hook that Awake calls before anything else; a subclass may override it.
    /// </summary>
    protected virtual void LinkAnalytics()
    {
    }


    ////
    // Enabled/allowed

    public static bool Allowed()
    {
        // Reaches the instance set in Awake, so calling this before Awake throws a
        // NullReferenceException.
        return instance._Allowed();
    }

    /// <summary>
    /// Base implementation allows everything; subclasses override it.
    /// </summary>
    protected virtual bool _Allowed()
    {
        return true;
    }


    ////
    // Stats

    //// API for achivement-related reward systems
    protected static void IncrementStat(string name, int value)
    {
        // A zero increment is dropped before it reaches the stats collection.
        if (value == 0)
            return;

        MissionsSystem.Stats.Add(name, value);
    }

    protected static void SetStat(string name, int value)
    {
        // Unlike IncrementStat, zero is passed on, because setting to zero is a real change.
        MissionsSystem.Stats.Set(name, value);
    }

    /// <summary>
    /// Called by EndRound before pending completions are flushed, so a subclass can report
    /// end-of-round stats there; EndRound ignores the return value.
    /// </summary>
    protected virtual bool ApplySessionStats()
    {
        return false;
    }

    /// <summary>
    /// Called by completion callbacks and AwardOwedReward for each item; the base does nothing.
    /// Grants only raise a flag, and GrantDigitalProductFinalize then runs once in the next Update.
    /// </summary>
    protected virtual void GrantDigitalProduct(string product, int quantity)
    {
    }

    /// <summary>
    /// Runs at most once per frame, after one or more GrantDigitalProduct calls.
    /// </summary>
    protected virtual void GrantDigitalProductFinalize()
    {
    }


    ////
    // Config

    private static void PushNextConfig(Config config)
    {
        // Update swaps nextConfig into config_ on a later frame.
        nextConfig = config;
    }

    /// <summary>
    /// Fetches the remote missions config through CloudConfig and the download cache. patching
    /// stays true until a callback finishes, and every exit clears it so that patchExpired can
    /// start the next attempt. Failures retry an hour later; successes wait until the cache expiry,
    /// but no less than five minutes.
    /// </summary>
    private static void DownloadMissionsConfig()
    {
        patching = true;

        CloudConfig.GetCurrent(delegate (CloudConfig config)
        {
            // No cloud config or no missions URI: try again in an hour.
            if (config == null || String.IsNullOrEmpty(config.missionsConfigUri))
            {
                patchContentExpires = DateTime.UtcNow.AddHours(1);
                patching = false;
                return;
            }

            string missionsConfigUri = config.missionsConfigUri;
            cache.FetchText(missionsConfigUri, delegate (string jsonstring)
            {
                // Empty or failed fetch: try again in an hour.
                if (string.IsNullOrEmpty(jsonstring))
                {
                    patchContentExpires = DateTime.UtcNow.AddHours(1);
                    patching = false;
                    return;
                }

                DownloadCache.CacheFileInfo info = cache.GetFileInfo(missionsConfigUri, true);

                // Follows the cache entry's expiry, but the clamp below keeps it at least five
                // minutes ahead, so a stale expiry cannot cause a fetch on every frame.
                patchContentExpires = info.expiry;

                DateTime now = DateTime.UtcNow.AddMinutes(5);
                if (patchContentExpires < now)
                    patchContentExpires = now;
                    
                // Text that matches the current config is not parsed again; the expiry set above
                // still applies.
                if(!config_.JsonStringMatches(jsonstring))
                {
                    Config next = new Config();
                    // Application.version must parse as a System.Version, or this throws inside
                    // the callback.
                    Version currentVersion = new Version(Application.version);

                    // Accepted only when the text parses, its 'updated' time is later than the
                    // current config's, and the app version lies in [minimum, maximum). Example:
                    // app 1.4 with minimum 1.2 and maximum 1.5 is accepted; a maximum of 1.4
                    // rejects it.
                    if (next.Setup(jsonstring) && config_.lastUpdated_ < next.lastUpdated_)
                    {
                        if(next.minimumVersion == null || currentVersion >= next.minimumVersion)
                        {
                            if(next.maximumVersion == null || currentVersion < next.maximumVersion)
                            {
                                // Not applied here; Update makes the swap on the main thread and
                                // then calls Process.
                                nextConfig = next;
                                patching = false;
                                return;
                            }
                        }
                    }
                    {
                        // Reached when any acceptance check fails: the current config stays and
                        // the next attempt comes an hour later.
                        patchContentExpires = DateTime.UtcNow.AddHours(1);
                        patching = false;
                        return;
                    }
                }
                
                patching = false;
            });
        });
    }

    /// <summary>
    /// False while a fetch is running and before any fetch has set an expiry; true once the current
    /// UTC time passes the expiry, which makes Update start a new download.
    /// </summary>
    public static bool patchExpired
    {
        get
        {
            return patchContentExpires != DateTime.MinValue && !patching && DateTime.UtcNow > patchContentExpires;
        }
    }

    public static bool Available { get { return true; } }
    /// <summary>
    /// Invoked from Update right after a downloaded config becomes config_, before Process runs
    /// against it.
    /// </summary>
    public static Action onChangedMissionsConfig;

    public static StatsCollection Stats { get { return statsCollection_; } }

    /// <summary>
    /// Raised for every completion as soon as Process detects it, whether or not a round is active.
    /// </summary>
    public static event Action<CompletionStubContainer> onMissionComplete;
    /// <summary>
    /// Shown-outside-a-round notification; completions during a round reach it only when
    /// DoPendingMissionCompletes flushes them.
    /// </summary>
    public static event Action<CompletionStubContainer> onMissionCompleteNotification;
    /// <summary>
    /// Raised at once for completions that happen during a round, alongside queueing them for the
    /// notification.
    /// </summary>
    public static event Action<CompletionStubContainer> onMissionCompleteToastie;

    /// <summary>
    /// The callback grants only the rewards whose rankId_ equals the user's rank at the moment it
    /// is invoked, not at completion time. Example: entries for ranks A and B with the user at B
    /// grants only the B entry. Nothing in MissionComplete or DoPendingMissionCompletes invokes
    /// onComplete, so the grant happens only if a listener calls it.
    /// </summary>
    private static CompletionStubContainer CreateMissionCompletion(Achievement ach)
    {
        return new CompletionStubContainer(ach.id_, GetText(ach.title_), GetText(ach.desc_), ach.image_, () => {
            if(!ach.hasRewards)
                return;

            for(int c = ach.rewards_.Count, i = 0; i < c; i++)
            {
                AchReward rewardData = ach.rewards_[i];

                if(rewardData.rankId_ != user_.rankId_)                
                    continue;

                instance.GrantDigitalProduct(rewardData.rewardId_, (int)rewardData.qty_);
                needsGrantDigitalProductItemFinalize = true;
            }
        });
    }

    /// <summary>
    /// The callback grants the rank's own reward item once, cast to int.
    /// </summary>
    private static CompletionStubContainer CreateRankCompletion(Rank rank)
    {
        return new CompletionStubContainer(rank.id_, GetText(rank.title_), GetText(rank.desc_), rank.image_, () => {
            instance.GrantDigitalProduct(rank.rewardId_, (int)rank.qty_);
            needsGrantDigitalProductItemFinalize = true;
        });
    }

    /// <summary>
    /// During a round the stub is queued for EndRound. Outside a round it goes to the notification
    /// listener, or is queued when there is none, so that a later DoPendingMissionCompletes can
    /// deliver it.
    /// </summary>
    private static void MissionComplete(CompletionStubContainer stub)
    {
        if (onMissionComplete != null)
            onMissionComplete(stub);

        if (roundActive)
        {
            pendingMissionCompletes.Add(stub);

            if (onMissionCompleteToastie != null)
                onMissionCompleteToastie(stub);
        }
        else
        {
            if (onMissionCompleteNotification != null)
                onMissionCompleteNotification(stub);
            else
                pendingMissionCompletes.Add(stub);
        }
    }

    /// <summary>
    /// Without a notification listener the queue is kept intact for a later call.
    /// </summary>
    public static void DoPendingMissionCompletes()
    {
        if(onMissionCompleteNotification != null)
        {
            if (pendingMissionCompletes.Count > 0)
            {
                for (int index = 0; index < pendingMissionCompletes.Count; index++)
                {
                    onMissionCompleteNotification(pendingMissionCompletes[index]);
                }
            }

            pendingMissionCompletes.Clear();
        }
    }

    /// <summary>
    /// Rank-ups during a round wait for EndRound. Outside a round they go to the listener, or are
    /// granted directly through onComplete when nothing listens.
    /// </summary>
    private static void RankUp(CompletionStubContainer stub)
    {
        if (roundActive)
        {
            pendingRankUps.Add(stub);
        }
        else
        {
            if (onRankUpNotification != null)
                onRankUpNotification(stub);
            else
                stub.onComplete();
        }
    }

    public static event Action<CompletionStubContainer> onRankUpNotification;

    /// <summary>
    /// Unlike mission completions, queued rank-ups are never kept: they are shown to a listener or
    /// granted directly, and the queue is always cleared.
    /// </summary>
    public static void DoPendingRankUps()
    {
        if(onRankUpNotification != null)
        {
            if (pendingRankUps.Count > 0)
            {
                for (int index = 0; index < pendingRankUps.Count; index++)
                {
                    onRankUpNotification(pendingRankUps[index]);
                }
            }

            pendingRankUps.Clear();
        }
        else
        {
            // nobody shows rank-ups: granted as RankUp grants them
            for (int index = 0; index < pendingRankUps.Count; index++)
            {
                pendingRankUps[index].onComplete();
            }

            pendingRankUps.Clear();
        }
    }

    //// Rounds
    private static void ClearProgressiveStats()
    {
        // Forgets the last reported value of each progressive stat, so the next round's reports
        // start a new baseline.
        progressiveStats.Clear();
    }

    /// <summary>
    /// Turns absolute values reported during a round into increments. Example: a stored 5 followed
    /// by a report of 8 adds 3 to the stat and stores 8; a repeated 8 returns false and changes
    /// nothing.
    /// </summary>
    protected static bool UpdateProgressiveStat(string stat, int value)
    {
        int last;
        if (progressiveStats.TryGetValue(stat, out last))
        {
            int delta = value - last;
            if (delta == 0)
                return false;

            IncrementStat(stat, value - last);
            progressiveStats[stat] = value;
        }
        else
        {
            progressiveStats.Add(stat, last);
        }

        return true;
    }

    /// <summary>
    /// Polled by Update every 2.5 seconds during a round; a true result makes Update apply queued
    /// stat mods and run Process. The base returns false, so nothing happens unless a subclass
    /// overrides it.
    /// </summary>
    protected virtual bool ApplyProgressiveStats()
    {
        return false;
    }

    protected virtual void _StartRound()
    {
    }

    /// <summary>
    /// Starting while a round is active first runs the full EndRound, including its stat mods,
    /// Process and save request, so rounds never overlap.
    /// </summary>
    public static void StartRound()
    {
        if (user_.roundActive_)
            EndRound();
        
        instance._StartRound();

        // Bumping the counter makes ApplyStatMods restart every _per_round stat at its next mod in
        // this round, because their stamps hold the previous round number.
        user_.round_ += 1;
        user_.roundActive_ = true;
    }

    protected virtual void _EndRound()
    {
    }

    /// <summary>
    /// Does nothing without an active round. The steps run in order: hooks report final stats,
    /// pending completions and rank-ups are released, then the queued mods, including 'rounds', are
    /// applied while the round still counts as active, so _per_round companions include them. Then
    /// the flag clears, Process runs and a save is requested.
    /// </summary>
    public static void EndRound()
    {
        if (!user_.roundActive_)
            return;
         
        ClearProgressiveStats();

        instance.ApplySessionStats();
        instance._EndRound();

        DoPendingMissionCompletes();
        DoPendingRankUps();

        AddStatMod("rounds", StatOp.Add, 1);
        ApplyStatMods();

        user_.roundActive_ = false;

        Process();

        Save();
    }

    /// <summary>
    /// Ends the round without applying stat mods, releasing pending completions or requesting a
    /// save; the pending queues stay for the next release.
    /// </summary>
    public static void CancelRound()
    {
        if(user_.roundActive_)
        {
            ClearProgressiveStats();

            instance._EndRound();

            user_.roundActive_ = false;
        }
    }

    public static bool roundActive { get { return user_.roundActive_; } }

    //// Static
    public static void CancelMission(string name)
    {
        // Marks every achievement with this id as completed, in every set that contains it,
        // without granting rewards or raising events. Process no longer evaluates it.
        RefreshDate();

        bool modified = false;
        for (int c = config_.achSets_.Count, iAchSet = 0; iAchSet < c; iAchSet++)
        {
            AchievementSet set = config_.achSets_[iAchSet];

            Achievement ach = set.achievements_.Find((Achievement it) => { return it.id_ == name; });
            if (ach == null)
                continue;

            UserAchSet userAchSet;

            if (!user_.achs_.TryGetValue(set.id_, out userAchSet))
            {
                userAchSet = new UserAchSet();
                user_.achs_[set.id_] = userAchSet;

                // A record created here gets the current period stamp, so Process does not discard
                // it straight away for a recurring set.
                switch (set.recurs_)
                {
                    case Recurs.Daily: userAchSet.dayWeekMonth_ = day; break;
                    case Recurs.Weekly: userAchSet.dayWeekMonth_ = week; break;
                    case Recurs.Monthly: userAchSet.dayWeekMonth_ = month; break;
                }
            }
            else
            {
                // An id that is already completed returns at once, which also skips any later
                // sets, the save request and Process.
                if (userAchSet.completedAchs_.ContainsKey(name))
                    return;
            }

            UserAch nextMission = new UserAch();

            // A completion record with the current time and no stat bases, the same form Process
            // creates for a real completion.
            userAchSet.completedAchs_[ach.id_] = nextMission;
            nextMission.date_ = utcNow;

            modified = true;
        }

        if (modified)
            Save();

        Process();
    }

    public static void CancelAllMissions()
    {
        // Gives up every assigned mission in all sets: missions still in the config are recorded
        // as completed and every id leaves the assigned list. Because the ids leave the list here,
        // RefreshActiveMissions does not count them toward missionsCompletedToday.
        RefreshDate();

		bool modified = false;
		for (int c = config_.achSets_.Count, iAchSet = 0; iAchSet < c; iAchSet++)
		{
			AchievementSet set = config_.achSets_[iAchSet];

			UserAchSet userAchSet;
			if (user_.achs_.TryGetValue(set.id_, out userAchSet))
			{
				// Walks backwards so that RemoveAt does not shift entries that have not been
				// visited yet.
				for (int mIndex = userAchSet.missions_.Count - 1; mIndex >= 0; mIndex--)
                {
                    string missionId = userAchSet.missions_[mIndex];
                    Achievement ach = set.achievements_.Find((Achievement a) => { return a.id_ == missionId;});
                    // An id no longer in the config is dropped from the list without a completion
                    // record.
                    if(ach != null)
                    {
                        UserAch nextMission = new UserAch();
                        userAchSet.completedAchs_[ach.id_] = nextMission;
                        nextMission.date_ = utcNow;
                    }

                    userAchSet.missions_.RemoveAt(mIndex);

                    modified = true;
                }
			}
		}

		if (modified)
			Save();

		Process();
    }

    public static bool AreAssignedMissionsCompleted()
    {
        // False for a user who was never assigned missions, even though the remaining count is
        // then zero.
        return user_.hasHadMissionsAssignedBefore && GetAssignedMissionsRemaining() == 0;
    }

    /// <summary>
    /// Counts assigned missions not yet completed, across limited sets that have a user record.
    /// Starts from the list length, subtracts ids no longer in the config, then subtracts completed
    /// ids still in the list. Example: missions [a, b, c], with a completed and c removed from the
    /// config, gives 3 - 1 - 1 = 1.
    /// </summary>
    public static int GetAssignedMissionsRemaining()
    {
        int sum = 0;
        for (int c = config_.achSets_.Count, iAchSet = 0; iAchSet < c; iAchSet++)
        {
            AchievementSet set = config_.achSets_[iAchSet];

            UserAchSet userAchSet;
            if (!set.activeLimited || !user_.achs_.TryGetValue(set.id_, out userAchSet))
                continue;

            sum += userAchSet.missions_.Count;

            for (int mIndex = 0; mIndex < userAchSet.missions_.Count; mIndex++)
            {
                string missionId = userAchSet.missions_[mIndex];
                if (userAchSet.completedAchs_.ContainsKey(missionId))
                    continue;

                Achievement ach = set.achievements_.Find((Achievement a) => { return a.id_ == missionId; });

                if(ach == null)
                    sum -= 1;
            }
            
            foreach (KeyValuePair<string, UserAch> kv in userAchSet.completedAchs_)
            {
                if (userAchSet.missions_.Contains(kv.Key))
                    sum -= 1;
            }
        }

        return sum;       
    }

    public static TimeSpan GetTimeSinceAssignedMissionsLast()
    {
        // Returns zero for a user never assigned missions; Process treats one day or more as
        // stale.
        RefreshDate();

        if (user_.hasHadMissionsAssignedBefore)
        {
            return utcNow - user_.lastAssignedMissions_;
        }
        else
        {
            return TimeSpan.Zero;
        }
    }

    public static TimeSpan GetTimeTillAssignedMissionsRefresh()
    {
        // Time until 24 hours after the last assignment; it becomes negative once that point has
        // passed. Zero if nothing was ever assigned.
        RefreshDate();

        if (user_.hasHadMissionsAssignedBefore)
        {
            return user_.lastAssignedMissions_.AddDays(1) - utcNow;
        }
        else
        {
            return TimeSpan.Zero;
        }
    }

    public static bool HasHadMissionsAssignedBefore()
    {
        return user_.hasHadMissionsAssignedBefore;
    }

    public static Action onRewardOwedAwarded;

    /// <summary>
    /// Grants every entry of the owed set with a positive quantity and a non-empty item id,
    /// ignoring rankId_, then clears the owed set whether or not one existed. Returns whether a set
    /// was owed. The finalize hook runs on the next Update.
    /// </summary>
    public static bool AwardOwedReward()
    {
        RewardSet rewardSetOwed = user_.rewardOwed;

        if(rewardSetOwed != null)
        {
            for(int index = 0, count = rewardSetOwed.rewards.Count; index < count; index++)
            {
                AchReward reward = rewardSetOwed.rewards[index];

                if(reward.qty_ > 0 && !string.IsNullOrEmpty(reward.rewardId_))
                    instance.GrantDigitalProduct(reward.rewardId_, (int)reward.qty_);
            }
            needsGrantDigitalProductItemFinalize = true;

            if(onRewardOwedAwarded != null)
                onRewardOwedAwarded();
        }

        user_.rewardOwed = null;

        return rewardSetOwed != null;
    }

    public static bool RewardOwed()
    {
        return user_.rewardOwed != null;
    }

    public static bool RewardOffered()
    {
        return user_.rewardOffered != null;
    }

    public static void SetOfferedReward(string id)
    {
        // An unknown id is ignored and keeps any earlier offer; the config must define rewardSets,
        // because the list is searched directly.
        RewardSet set = config_.rewardSets.Find(rewardSet => rewardSet.id == id);

        if(set != null)
        {
            user_.rewardOffered = set;

            if(onRewardOffered != null)
                onRewardOffered();
        }
    }

    //// Getters
    public static void GetOwedRewards(Action<string, int> perReward)
    {
        // Reports each owed entry, narrowed to int, without granting anything and without the
        // filtering AwardOwedReward applies.
        RewardSet rewardSetOwed = user_.rewardOwed;

        if(rewardSetOwed != null)
        {
            for(int index = 0; index< rewardSetOwed.rewards.Count; index++)
            {
                AchReward reward = rewardSetOwed.rewards[index];
                perReward(reward.rewardId_, (int)reward.qty_);
            }
        }
    }

    public static void GetOfferedRewards(Action<string, int> perReward)
    {
        // Reports the offered set's entries the same way, for display before the missions are
        // done.
        RewardSet rewardSet = user_.rewardOffered;

        if(rewardSet != null)
        {
            for (int index = 0; index< rewardSet.rewards.Count; index++)
            {
                AchReward reward = rewardSet.rewards[index];
                perReward(reward.rewardId_, (int)reward.qty_);
            }
        }
    }

	/// <summary>
	/// Raised at the end of every RefreshActiveMissions call, even when nothing changed.
	/// </summary>
	public static Action onMissionsRefreshed;

	/// <summary>
	/// Maintains the assigned missions of each limited set the user has a record for. It drops
	/// retired ids, moves completed ids out of the list, then fills free slots with shuffled
	/// candidates, capped by the daily allowance. Passing false does the cleanup without assigning.
	/// </summary>
	public static void RefreshActiveMissions(bool shouldAssignNewMissions = true)
	{
		RefreshDate();

		bool modified = false;
		for (int cAchSet = config_.achSets_.Count, iAchSet = 0; iAchSet < cAchSet; iAchSet++)
		{
			AchievementSet set = config_.achSets_[iAchSet];

			UserAchSet userAchSet;
			// Unlimited sets and sets without a user record are skipped; Process creates the
			// record once the set is inside its window.
			if (!set.activeLimited || !user_.achs_.TryGetValue(set.id_, out userAchSet))
				continue;

            // Rolling window: when more than 24 hours have passed since it began, a new window
            // starts now with a count of zero.
            if(userAchSet.missionsCompletedDate.AddHours(24) < utcNow)
            {
                userAchSet.missionsCompletedDate = utcNow;
                userAchSet.missionsCompletedToday = 0;
            }

            // Cleanup missions that have retired (data expired)
			for (int mIndex = userAchSet.missions_.Count - 1; mIndex >= 0; mIndex--)
			{
                // Removes ids the current config no longer has, walking backwards so that RemoveAt
                // keeps the earlier indexes valid.
                string missionId = userAchSet.missions_[mIndex];
                Achievement ach = set.achievements_.Find((Achievement a) => { return a.id_ == missionId;});
                    
                if(ach == null)
                {
                    userAchSet.missions_.RemoveAt(mIndex);
                }
			}

            // Mark Completed missions
            List<string> completedMissions = new List<string>(set.activeCount_);
            // Each assigned mission found in the completed records leaves the list, counts toward
            // today and is remembered so that the fallback below cannot hand it straight back.
            foreach(KeyValuePair<string, UserAch> kv in userAchSet.completedAchs_)
            {
                if (userAchSet.missions_.Contains(kv.Key))
                {
                    userAchSet.missions_.Remove(kv.Key);
                    completedMissions.Add(kv.Key);

                    userAchSet.missionsCompletedToday += 1;
                }
            }

            // A set already at capacity gets no new missions, and nothing below runs for it.
            if(userAchSet.missions_.Count >= set.activeCount_)
                continue;

            // Assign new missions
            if(!shouldAssignNewMissions)
                continue;

            // First choice: achievements neither assigned nor ever completed.
            List<Achievement> potentialMissions = new List<Achievement>(set.achievements_.Count);

            // Assignment if there is at least one mission available that doesn't recur (never been completed)
            foreach(Achievement ach in set.achievements_)
            {
                if (userAchSet.missions_.Contains(ach.id_) || userAchSet.completedAchs_.ContainsKey(ach.id_))
                    continue;

                potentialMissions.Add(ach);
            }

            // Free slots are activeCount_ minus the assigned count. When fresh candidates cannot
            // fill them, the completed history is cleared so that earlier missions can be offered
            // again.
            int numberOfMissionsCanBeAssigned = Mathf.Min(potentialMissions.Count, set.activeCount_ - userAchSet.missions_.Count);
            // Example: set {a, b, c, d}, activeCount_ 3, missions [a], completed {b, c} from
            // earlier: the single fresh candidate d cannot fill 2 slots, so history is cleared and
            // b, c and d all become candidates.
            if(numberOfMissionsCanBeAssigned < set.activeCount_ - userAchSet.missions_.Count)
            {
                // If we didn't have enough unique missions lets assign some that are completed currently
                potentialMissions.Clear();

                // Clearing the history also means Process evaluates those achievements again once
                // they are reassigned.
                userAchSet.completedAchs_.Clear();

                foreach(Achievement ach in set.achievements_)
                {
                    if (userAchSet.missions_.Contains(ach.id_) || completedMissions.Contains(ach.id_))
                        continue;

                    potentialMissions.Add(ach);
                }
            }

            // Shuffle the list
            for (int index = 0; index < potentialMissions.Count; index++)
            {
                // Swaps each position with a random index taken from the whole list, so the first
                // entries after the loop are a random pick.
                Achievement temp = potentialMissions[index];
                int randomIndex = UnityEngine.Random.Range(0, potentialMissions.Count);
                potentialMissions[index] = potentialMissions[randomIndex];
                potentialMissions[randomIndex] = temp;
            }                

            // Recomputed because the candidate list may have been rebuilt by the fallback.
            numberOfMissionsCanBeAssigned = Mathf.Min(potentialMissions.Count, set.activeCount_ - userAchSet.missions_.Count);

            // Daily cap: no more than the set's achievement count minus the missions completed in
            // the current window. Example: 5 achievements with 4 completed today and 3 free slots
            // assigns at most 1.
            numberOfMissionsCanBeAssigned = Mathf.Min(numberOfMissionsCanBeAssigned, Mathf.Max(0, set.achievements_.Count - userAchSet.missionsCompletedToday));

            if(numberOfMissionsCanBeAssigned > 0)
            {
                // The timestamp moves only when something is actually assigned; Process and
                // GetTimeTillAssignedMissionsRefresh measure staleness from it.
                user_.lastAssignedMissions_ = utcNow;
            }

            for(int loopIndex = 0; loopIndex < numberOfMissionsCanBeAssigned; loopIndex++)
            {
                Achievement potentialMission = potentialMissions[loopIndex];
                userAchSet.missions_.Add(potentialMission.id_);

                int numConditions = potentialMission.conditions_ != null ? potentialMission.conditions_.Count : 0;

                UserAch inProgressAch = null;

                // An in-progress record left from an earlier assignment is reused, and its bases
                // for the unsuffixed conditions are overwritten below.
                if (!userAchSet.inProgressAchs_.TryGetValue(potentialMission.id_, out inProgressAch))
                {
                    inProgressAch = new UserAch();
                    userAchSet.inProgressAchs_[potentialMission.id_] = inProgressAch;
                }

                for (int cIndex = 0; cIndex < numConditions; cIndex++)
                {
                    Condition c = potentialMission.conditions_[cIndex];

                    // Suffixed stats are compared by raw value in Process, so they need no base.
                    if (DraranorString.EndsWith(c.stat_, "_per_round") ||
                        DraranorString.EndsWith(c.stat_, "_days") ||
                        DraranorString.EndsWith(c.stat_, "_day_streak"))
                    {
                        continue;
                    }

                    // we need to remember the stat value at the time of assignment
                    UserStat userStat;
                    if (user_.stats_.TryGetValue(c.stat_, out userStat))
                    {
                        // Recording the current value means only play after assignment counts.
                        // Example: kills at 40 when assigned and a goal of 10 completes once kills
                        // reach 50.
                        inProgressAch.statBases_[c.stat_] = userStat.value_;
                    }
                    else
                    {
                        // A stat that does not exist yet starts from a base of zero, so its first
                        // value counts in full.
                        inProgressAch.statBases_[c.stat_] = 0;
                    }
                }
            }

            // Set for every set that reaches this point, even when the caps allowed no new
            // mission.
            modified = true;
		}

        if (modified)
            Save();

	    if (onMissionsRefreshed != null)
	        onMissionsRefreshed();
	}

	////
    // Processing

    private static void Process()
    {
        // Evaluates every achievement set against the current stats: drops stale records,
        // completes satisfied achievements, raises the rank and moves an offered reward to owed.
        // Stats must already be applied through ApplyStatMods, because queued mods are not read
        // here.
        RefreshDate();

        // Taken once, before any achievement completes in this pass; the reward check at the end
        // needs it to see that missions were outstanding when the pass began.
        int missionCount = config_.usingRewardSets ? GetAssignedMissionsRemaining() : 0;

        // If we need new missions check to see if we're due for a new set to be assigned. Takeover mechanics here. 
        if (config_.usingRewardSets && missionCount > 0)
        {
            // Missions left outstanding for a day or more are abandoned. CancelAllMissions calls
            // Process again, and that inner pass finds zero missions remaining, so it does not
            // reach this branch again.
            if (GetTimeSinceAssignedMissionsLast().Days >= 1)
            {
                // Give up on current assigned missions
                CancelAllMissions();
                return;
            }
        }

        for (int cAchSet = config_.achSets_.Count, iAchSet = 0; iAchSet < cAchSet; iAchSet++)
        {
            AchievementSet set = config_.achSets_[iAchSet];

            UserAchSet userAchSet;
            if (user_.achs_.TryGetValue(set.id_, out userAchSet))
            {
                // Recurring sets lose their record when the stored period stamp differs from the
                // current one; OnCompletion sets lose it once every achievement in the set is
                // completed, so the set starts over.
                switch (set.recurs_)
                {
                    case Recurs.Daily:
                        if (userAchSet.dayWeekMonth_ != day)
                        {
                            user_.achs_.Remove(set.id_);
                            userAchSet = null;
                        }
                        break;
                    case Recurs.Weekly:
                        if (userAchSet.dayWeekMonth_ != week)
                        {
                            user_.achs_.Remove(set.id_);
                            userAchSet = null;
                        }
                        break;
                    case Recurs.Monthly:
                        if (userAchSet.dayWeekMonth_ != month)
                        {
                            user_.achs_.Remove(set.id_);
                            userAchSet = null;
                        }
                        break;
                    case Recurs.OnCompletion:
                        bool completed = true;
                        for (int iAch = 0; iAch < set.achievements_.Count; iAch++)
                        {
                            Achievement achi = set.achievements_[iAch];
                            if (!userAchSet.completedAchs_.ContainsKey(achi.id_))
                            {
                                completed = false;
                                break;
                            }
                        }
                        if (completed)
                        {
                            user_.achs_.Remove(set.id_);
                            userAchSet = null;
                        }
                        break;
                }
                if(userAchSet != null)
                {
                    // Any record of a set past its end time is dropped, whatever its recurrence.
                    if(utcNow > set.ends_)
                    {
                        user_.achs_.Remove(set.id_);
                        userAchSet = null;
                    }
                }
            }

            // Per-round stats to zero after this set's achievements are checked, so that one
            // achievement's completion does not change how others in the same pass are evaluated.
            List<string> toReset = new List<string>(5);

            // The window is inclusive at both ends. Sets outside it keep their record but are
            // neither evaluated nor recreated.
            if (utcNow >= set.starts_ && utcNow <= set.ends_)
            {
                for (int cAch = set.achievements_.Count, iAch = 0; iAch < cAch; iAch++)
                {
                    Achievement achi = set.achievements_[iAch];

                    // The record is created when the first achievement is reached, so a set with
                    // no achievements never gets one; it carries the current period stamp so the
                    // reset switch keeps it.
                    if (userAchSet == null)
                    {
                        userAchSet = new UserAchSet();
                        user_.achs_[set.id_] = userAchSet;

                        switch (set.recurs_)
                        {
                            case Recurs.Daily: userAchSet.dayWeekMonth_ = day; break;
                            case Recurs.Weekly: userAchSet.dayWeekMonth_ = week; break;
                            case Recurs.Monthly: userAchSet.dayWeekMonth_ = month; break;
                        }
                    }

                    // Limited sets evaluate only their assigned missions; the others wait for
                    // RefreshActiveMissions.
                    if(set.activeLimited && !userAchSet.missions_.Contains(achi.id_))
                        continue;

                    if (userAchSet.completedAchs_.ContainsKey(achi.id_))
                        continue;

                    // Every condition must hold. An achievement with zero conditions therefore
                    // completes as soon as it is evaluated.
                    bool completed = true;

                    int numConditions = achi.conditions_ != null ? achi.conditions_.Count : 0;

                    UserAch inProgressAch = null;

                    if (!userAchSet.inProgressAchs_.TryGetValue(achi.id_, out inProgressAch))
                    {
                        inProgressAch = new UserAch();
                        userAchSet.inProgressAchs_[achi.id_] = inProgressAch;
                    }

                    for (int cIndex = 0; cIndex < numConditions; cIndex++)
                    {
                        Condition c = achi.conditions_[cIndex];

                        UserStat userStat;
                        if (user_.stats_.TryGetValue(c.stat_, out userStat))
                        {
                            long value = userStat.value_;

                            // Unsuffixed stats measure growth from the base; a missing base is
                            // captured now, so progress starts at zero. Example: base 40, value 55
                            // and condition GreaterEqual 10 gives 15 >= 10, so it is complete.
                            if (!DraranorString.EndsWith(c.stat_, UserStat.PER_ROUND_SUFFIX) &&
                                !DraranorString.EndsWith(c.stat_, UserStat.FOR_DAYS_SUFFIX) &&
                                !DraranorString.EndsWith(c.stat_, UserStat.FOR_DAYS_STREAK_SUFFIX))
                            {
                                long statBase;
                                if (!inProgressAch.statBases_.TryGetValue(c.stat_, out statBase))
                                {
                                    statBase = userStat.value_;
                                    inProgressAch.statBases_[c.stat_] = statBase;
                                }

                                value = userStat.value_ - statBase;
                            }

                            // Once a condition has failed, later ones skip the comparison but
                            // still capture their bases above.
                            if(!completed)
                                continue;

                            switch (c.comparison_)
                            {
                                case Comparison.Equal: completed = (value == c.value_); break;
                                case Comparison.Greater: completed = (value > c.value_); break;
                                case Comparison.GreaterEqual: completed = (value >= c.value_); break;
                                case Comparison.Less: completed = (value < c.value_); break;
                                case Comparison.LessEqual: completed = (value <= c.value_); break;
                                case Comparison.NotEqual: completed = (value != c.value_); break;
                            }
                        }
                        else
                        {                            
                            // For a stat with no user value yet that the config lists and that has
                            // no suffix, a base of zero is recorded so its first value counts in
                            // full; the condition fails either way.
                            if(config_.stats_.Contains(c.stat_) && !DraranorString.EndsWith(c.stat_, "_per_round") && !DraranorString.EndsWith(c.stat_, "_days") && !DraranorString.EndsWith(c.stat_, "_day_streak"))                        
                                inProgressAch.statBases_[c.stat_] = 0;

                            completed = false;
                        }
                    }

                    // After a failed pass, each unsuffixed condition's base moves to the stat's
                    // current value, so the next pass measures growth from this point; the
                    // achievement's _per_round stats are also queued for zeroing.
                    if (!completed && numConditions > 1)
                    {
                        // uh, it means we reset one of the stats somewhere along the line, which may require us
                        // to reset the base value for the other conditions in this achievement if they're stats
                        // that should be reset every round
                        for (int cIndex = 0; cIndex < numConditions; cIndex++)
                        {
                            Condition c = achi.conditions_[cIndex];
                            if(DraranorString.EndsWith(c.stat_, UserStat.PER_ROUND_SUFFIX) ||
                                DraranorString.EndsWith(c.stat_, UserStat.FOR_DAYS_SUFFIX) ||
                                DraranorString.EndsWith(c.stat_, UserStat.FOR_DAYS_STREAK_SUFFIX))
                            {
                                continue;
                            }

                            UserStat userStat;
                            if (user_.stats_.TryGetValue(c.stat_, out userStat))
                            {
                                inProgressAch.statBases_[c.stat_] = userStat.value_;
                            }
                            else
                            {
                                inProgressAch.statBases_[c.stat_] = 0;
                            }
                        }

                        for (int cIndex = 0; cIndex < numConditions; cIndex++)
                        {
                            Condition c = achi.conditions_[cIndex];
                            if (DraranorString.EndsWith(c.stat_, UserStat.PER_ROUND_SUFFIX))
                                toReset.Add(c.stat_);
                        }
                    }

                    // Any _per_round stats are zeroed after the loop, and an
                    // 'achievements_completed' mod is queued for a later ApplyStatMods; then the
                    // completion is announced.
                    if (completed)
                    {
                        // reset per-round stats, if any, for this achievement
                        for (int cIndex = 0; cIndex < numConditions && completed; cIndex++)
                        {
                            Condition c = achi.conditions_[cIndex];
                            if (DraranorString.EndsWith(c.stat_, UserStat.PER_ROUND_SUFFIX))
                                toReset.Add(c.stat_);
                        }

                        UserAch nextMission = new UserAch();

                        // A fresh record with no bases marks completion and replaces the
                        // in-progress entry's role; Process and RefreshActiveMissions both treat
                        // this key as done.
                        userAchSet.completedAchs_[achi.id_] = nextMission;
                        nextMission.date_ = utcNow;

                        AddStatMod("achievements_completed", StatOp.Add, 1);

                        MissionComplete(CreateMissionCompletion(achi));
                    }
                }

                for (int i = 0; i < toReset.Count; i++)
                {
                    string stat = toReset[i];

                    UserStat userStat;
                    // Only stats that already exist are zeroed; a listed name without a user value
                    // is skipped.
                    if (user_.stats_.TryGetValue(stat, out userStat))
                    {
                        user_.stats_[stat].value_ = 0;
                    }
                }
            }
        }

        // Jumps straight to the highest later rank whose threshold is met, with one rank-up for
        // the target rank only. Example: ranks xp 0, 100, 250, the user at the first rank and 300
        // xp moves to the third rank, and the second rank's reward is not granted.
        if(config_.usingRanks)
        {
            int rankTierCount = config_.ranks_.Count;

            // A single-tier config has nowhere to move.
            if (rankTierCount != 1)
            {
                int currentRankIndex = -1;
                int highestCompletableRank = -1;

                for (int index = 0; index < rankTierCount; index++)
                {
                    Rank rank = config_.ranks_[index];

                    if (rank.id_ == user_.rankId_)
                    {
                        currentRankIndex = index;
                    }

                    UserStat userStat;
                    // Ranks before the user's current one can be recorded while currentRankIndex
                    // is still -1, but the final comparison only accepts an index beyond the
                    // current one. If the user's rank id is not in the config, any qualifying rank
                    // becomes the target.
                    if (index > currentRankIndex && user_.stats_.TryGetValue(rank.stat_, out userStat) && userStat.value_ >= rank.value_)
                    {
                        highestCompletableRank = index;
                    }
                }

                if (highestCompletableRank > currentRankIndex)
                {
                    Rank toRank = config_.ranks_[highestCompletableRank];
                    user_.rankId_ = toRank.id_;

                    RankUp(CreateRankCompletion(toRank));
                }
            }
        }
        
        if(config_.usingRewardSets)
        {
            RewardSet rewardSetOffered = user_.rewardOffered;
            // Moves the offer to owed only when this pass began with missions outstanding and now
            // none remain, so the move happens on the pass that finishes the last mission.
            if(rewardSetOffered != null && missionCount > 0)
            {
                if(GetAssignedMissionsRemaining() == 0)
                {
                    user_.rewardOwed = rewardSetOffered;
                    user_.rewardOffered  = null;

                    if(onRewardOwed != null)
                        onRewardOwed();

                    Save();
                }
            }
        }

        // Update compares against this time to hold queued stat mods back until 3 seconds after
        // the previous pass.
        user_.lastProcessed_ = utcNow;

        if (onProcess != null)
            onProcess();
    }

    /// <summary>
    /// Same move as the end of Process, but without requiring missions outstanding at the start and
    /// without requesting a save. It also moves the offer when no missions were ever assigned,
    /// since the remaining count is then zero.
    /// </summary>
    public static void MoveOfferedRewardToOwedReward()
    {
        RewardSet rewardSetOffered = user_.rewardOffered;

        if(rewardSetOffered != null && GetAssignedMissionsRemaining() == 0)
        {
            user_.rewardOwed = rewardSetOffered;
            user_.rewardOffered  = null;

            if(onRewardOwed != null)
                onRewardOwed();
        }
    }

    /// <summary>
    /// Raised at the end of every Process pass.
    /// </summary>
    public static Action onProcess;
    /// <summary>
    /// Raised when an offered reward set becomes owed, from Process or from
    /// MoveOfferedRewardToOwedReward.
    /// </summary>
    public static Action onRewardOwed;

    /// <summary>
    /// Per-frame driver. The main-thread queue runs first, then at most one of: the round poll,
    /// applying queued mods, a config swap or a download start. Last come the grant finalize and
    /// the deferred save.
    /// </summary>
    protected virtual void Update()
    {
        // Runs at most one queued action per frame, and only when the semaphore has a count;
        // WaitOne(0) never blocks.
        if (semRequest.WaitOne(0))
        {
            lock (UpdateOnMainThreadActions)
            {
                UpdateOnMainThreadActions.Dequeue()();
            }
        }

        // Take into account changed stats

        if (roundActive && Time.time - lastProgressiveStatUpdate > 2.5f)
        {
            // The progressive poll runs only while a round is active and 2.5 seconds have passed;
            // on other frames, including frames during a round between polls, the else branch
            // runs.
            lastProgressiveStatUpdate = Time.time;
            if(ApplyProgressiveStats())
            {
                ApplyStatMods();

                Process();
            }
        }
        else
        {
            // Queued mods wait until more than 3 seconds have passed since the last Process pass,
            // so bursts of changes are folded into one pass.
            if (statMods_.Count > 0 && (System.DateTime.UtcNow - user_.lastProcessed_).TotalSeconds > 3)
            {
                ApplyStatMods();

                Process();
            }
            else
            {
                // A config swap happens only on a frame where no due stat mods were applied;
                // Process then runs against the new config.
                if (nextConfig != null)
                {
                    config_ = nextConfig;
                    nextConfig = null;

                    if (onChangedMissionsConfig != null)
                        onChangedMissionsConfig();

                    Process();
                }
                else if (patchExpired)
                {
                    DownloadMissionsConfig();
                }
            }
        }

        // Runs after any grants made earlier this frame by Process or rank-up flushes.
        if (needsGrantDigitalProductItemFinalize)
        {
            GrantDigitalProductFinalize();
            needsGrantDigitalProductItemFinalize = false;
        }

        // Writing last means every change made this frame is included in the single save.
        if (bSavingRequired)
            Save_();
    }

    ////
    // Data loading
    private static string LoadResourceJson(string filename)
    {
        // Canonical resource root
        string resPath = Global.ResourceRoot + "/" + filename;

        // Load the resource and return the string
        TextAsset resource = Resources.Load<TextAsset>(resPath);
        // Resources.Load returns null for a missing asset, and the caller then leaves config_
        // unset.
        if (resource != null)
            return resource.text;

        // Nothing
        return null;
    }

    ////
    // Calculation and logic
    internal static void AddStatMod(string stat, StatOp op, long amount)
    {
        // Only queued; the stat changes when ApplyStatMods runs from Update or EndRound.
        StatMod mod = new StatMod();
        mod.name_ = stat;
        mod.op_ = op;
        mod.amount_ = amount;

        statMods_.Enqueue(mod);
    }

    /// <summary>
    /// Drains the queue in order. Each mod updates the base stat and keeps three companions:
    /// _per_round, counted within the current round, _days, counting distinct days with a change,
    /// and _day_streak, counting consecutive such days.
    /// </summary>
    private static void ApplyStatMods()
    {
        RefreshDate();

        while (statMods_.Count > 0)
        {
            StatMod mod = statMods_.Dequeue();
                
            UserStat perRound;
            // Companions are created for every mod, even the first for a new stat, so their
            // entries always exist beside the base stat.
            if (!user_.stats_.TryGetValue(mod.name_ + UserStat.PER_ROUND_SUFFIX, out perRound))
            {
                perRound = new UserStat();
                user_.stats_[mod.name_ + UserStat.PER_ROUND_SUFFIX] = perRound;
            }

            UserStat forDays;
            if (!user_.stats_.TryGetValue(mod.name_ + UserStat.FOR_DAYS_SUFFIX, out forDays))
            {
                forDays = new UserStat();
                user_.stats_[mod.name_ + UserStat.FOR_DAYS_SUFFIX] = forDays;
            }

            UserStat forDaysStreak;
            if (!user_.stats_.TryGetValue(mod.name_ + UserStat.FOR_DAYS_STREAK_SUFFIX, out forDaysStreak))
            {
                forDaysStreak = new UserStat();
                user_.stats_[mod.name_ + UserStat.FOR_DAYS_STREAK_SUFFIX] = forDaysStreak;
            }

            UserStat stat;
            // For an existing stat: _days grows by one only on the first change of a new day;
            // _day_streak grows when the last change was the day before, restarts at 1 after a
            // gap, and stays the same for a later change on the same day. Example: last day 100,
            // today 101 gives +1; today 103 gives 1.
            if (user_.stats_.TryGetValue(mod.name_, out stat))
            {
                // apply
                switch (mod.op_)
                {
                    case StatOp.Add: stat.value_ += mod.amount_; break;
                    case StatOp.Set: stat.value_ = mod.amount_; break;
                }

                // _per_round changes only while a round is active. In the same round the op
                // applies; in a new round it restarts at the amount, even for Add.
                if (user_.roundActive_)
                {
                    // the per-round stat
                    if (perRound.roundDay_ == user_.round_)
                    {
                        switch (mod.op_)
                        {
                            case StatOp.Add: perRound.value_ += mod.amount_; break;
                            case StatOp.Set: perRound.value_ = mod.amount_; break;
                        }
                    }
                    else
                    {
                        perRound.value_ = mod.amount_;
                    }
                }

                // the for-days stat
                if (forDays.roundDay_ != day)
                    forDays.value_ += 1;

                // the for-days streak stat
                if (forDaysStreak.roundDay_ == day - 1)
                    forDaysStreak.value_ += 1;
                else if (forDaysStreak.roundDay_ < day - 1)
                    forDaysStreak.value_ = 1;

                // remember the round this was last applied
                stat.roundDay_ = day;
                // Stamps: the base stat and the day companions store the day number, while
                // _per_round stores the round counter that StartRound increments.
                perRound.roundDay_ = user_.round_;
                forDays.roundDay_ = day;
                forDaysStreak.roundDay_ = day;
            }
            else
            {
                // First sighting: the stat takes the amount under either op, both day companions
                // start at 1, and _per_round starts at the amount only during a round.
                stat = new UserStat();

                stat.value_ = mod.amount_;
                perRound.value_ = user_.roundActive_ ? mod.amount_ : 0;
                forDays.value_ = 1;
                forDaysStreak.value_ = 1;

                stat.roundDay_ = day;
                perRound.roundDay_ = user_.round_;
                forDays.roundDay_ = day;
                forDaysStreak.roundDay_ = day;

                user_.stats_.Add(mod.name_, stat);
            }
        }
    }

    /// <summary>
    /// Parameters: current rank index, translated title and description, progress toward the next
    /// rank, the value gained toward it and the span required.
    /// </summary>
    public delegate void RankStubDelegate(int index, string name, string description, float progress, long value, long valueToNext);

    /// <summary>
    /// Reports the user's current rank and progress toward the next. When the next rank uses the
    /// same stat, progress is measured from the current rank's threshold; otherwise from zero.
    /// Example: thresholds 100 and 250 with the stat at 175 give 75 of 150, so progress is 0.5.
    /// Nothing is reported when the user's rank id is not in the config.
    /// </summary>
    public static void CreateRankStub(RankStubDelegate onCreateStub)
    {
        int index_current = -1;
        int index_next = -1;

        for (int c = config_.ranks_.Count, index = 0; index < c; index++)
        {
            Rank rank = config_.ranks_[index];

            if (rank.id_ == user_.rankId_)
                index_current = index;

            // Only the rank directly after the current one is used as the next target.
            if (index_current != -1 && index > index_current)
            {
                index_next = index;
                break;
            }
        }

        if (index_current != -1)
        {
            if (index_next != -1)
            {
                Rank current = config_.ranks_[index_current];
                Rank next = config_.ranks_[index_next];
                long from = current.stat_ == next.stat_ ? current.value_ : 0; // the next rank is reached on its own stat

                UserStat stat;
                if (user_.stats_.TryGetValue(next.stat_, out stat))
                {
                    long largeValue = stat.value_ - from;
                    long smallValue = next.value_ - from;

                    float progress = (float)largeValue / (float)smallValue;

                    onCreateStub(index_current, GetText(current.title_), GetText(current.desc_), progress, largeValue, smallValue);
                }
                else
                {
                    long smallValue = next.value_ - from;

                    // The next rank's stat has no value yet, so progress and the gained value are
                    // 0.
                    onCreateStub(index_current, GetText(current.title_), GetText(current.desc_), 0, 0, smallValue);
                }
            }
            else
            {
                // Top rank: progress 1 and zero values, because there is no next threshold.
                Rank rank = config_.ranks_[index_current];
                onCreateStub(index_current, GetText(rank.title_), GetText(rank.desc_), 1, 0, 0);
            }
        }
    }

    public delegate void OtherRankStubDelegate(int rank, string name, string description, long value, string reward, long rewardQty);

    /// <summary>
    /// onCreateList receives the rank count before any stub, so the caller can size its list; every
    /// rank is then reported in config order with its threshold and reward.
    /// </summary>
    public static void CreateOtherRankStubs(Action<int> onCreateList, OtherRankStubDelegate onCreateStub)
    {
        int rankCount = config_.ranks_.Count;

        onCreateList(rankCount);

        for (int i = 0; i < rankCount; i++)
        {
            Rank rank = config_.ranks_[i];
            onCreateStub(i, GetText(rank.title_), GetText(rank.desc_), rank.value_, rank.rewardId_, rank.qty_);
        }
    }

    /// <summary>
    /// ratio is 0 to 1 for most conditions but can exceed 1 for Greater and GreaterEqual goals that
    /// have been passed.
    /// </summary>
    public delegate void AchievementStubsDelegate(string id, string name, string desc, float ratio, string[] rewards, int[] qtys, string image);

    /// <summary>
    /// Builds display stubs for the achievements currently visible, meaning those in their window
    /// and, for limited sets, assigned. The calls are collected first so that onCreateList gets the
    /// exact count before any stub is created.
    /// </summary>
    public static void CreateAchievementStubs(Action<int> onCreateList, AchievementStubsDelegate onCreateStub)
    {
        RefreshDate();

        // iterate the achievements and stats to create progression actions 
        int count = config_.achSets_.Count;

        int listCount = 0;
        for (int index = 0; index < count; index++)
            listCount += config_.achSets_[index].achievements_.Count;

        List<Action> addActions = new List<Action>(listCount);

        for (int cAchSet = config_.achSets_.Count, index = 0; index < cAchSet; index++)
        {
            AchievementSet set = config_.achSets_[index];

            UserAchSet userAchSet;
            user_.achs_.TryGetValue(set.id_, out userAchSet);

            List<float> ratios = new List<float>(1);

            if (utcNow >= set.starts_ && utcNow <= set.ends_)
            {
                for (int i = 0, n = set.achievements_.Count; i < n; i++)
                {
                    bool isStatWiped = false;

                    Achievement ach = set.achievements_[i];

                    // Limited sets show only assigned missions; a limited set without a user
                    // record shows nothing.
                    if(set.activeLimited && (userAchSet == null || !userAchSet.missions_.Contains(ach.id_)))
                        continue;

                    string[] rewards    = Array.ConvertAll(ach.rewards_.ToArray(), a => a.rewardId_);
                    int[]    quantities = Array.ConvertAll(ach.rewards_.ToArray(), a => (int)a.qty_);

                    // Completed achievements show a full ratio of 1.
                    if (userAchSet != null && userAchSet.completedAchs_.ContainsKey(ach.id_))
                    {
                        addActions.Add(() =>
                            onCreateStub(ach.id_, GetText(ach.title_), GetText(ach.desc_), 1, rewards, quantities, ach.image_));
                    }
                    else
                    {
                        UserAch inProgressAch = null;

                        // With no in-progress record yet, the achievement shows a ratio of 0.
                        if (!userAchSet.inProgressAchs_.TryGetValue(ach.id_, out inProgressAch))
                        {
                            addActions.Add(() =>
                                onCreateStub(ach.id_, GetText(ach.title_), GetText(ach.desc_), 0, rewards, quantities, ach.image_));
                        }
                        else
                        {
                            ratios.Clear();

                            int count2 = ach.conditions_ != null ? ach.conditions_.Count : 0;

                            for (int i2 = 0; i2 < count2; i2++)
                            {
                                Condition c = ach.conditions_[i2];

                                string cond_stat = c.stat_;

                                if(cond_stat.EndsWith("_per_round"))
                                {
                                    cond_stat = cond_stat.Substring(0, cond_stat.Length - "_per_round".Length);
                                }
                                else if (cond_stat.EndsWith("_days"))
                                {
                                    cond_stat = cond_stat.Substring(0, cond_stat.Length - "_days".Length);
                                }
                                else if (cond_stat.EndsWith("_day_streak"))
                                {
                                    cond_stat = cond_stat.Substring(0, cond_stat.Length - "_day_streak".Length);
                                }

                                // The base stat name, with any suffix removed, is checked against
                                // the stats shipped with the app; a miss hides this in-progress
                                // achievement's stub.
                                isStatWiped |= (Array.FindIndex(shippedStats, (string s) => s == cond_stat) == -1);

                                // Per-round conditions always show 0, because their value only
                                // matters within a round.
                                if(c.stat_.EndsWith("_per_round"))
                                {
                                    ratios.Add(0f);
                                    continue;
                                }

                                UserStat userStat;
                                if (user_.stats_.TryGetValue(c.stat_, out userStat))
                                {
                                    long value = userStat.value_;

                                    if (!c.stat_.EndsWith(UserStat.PER_ROUND_SUFFIX) &&
                                        !c.stat_.EndsWith(UserStat.FOR_DAYS_SUFFIX) &&
                                        !c.stat_.EndsWith(UserStat.FOR_DAYS_STREAK_SUFFIX))
                                    {
                                        long statBase;
                                        // As in Process, a missing base is captured here, so
                                        // displaying an achievement can record a base before
                                        // Process has run for it.
                                        if (!inProgressAch.statBases_.TryGetValue(c.stat_, out statBase))
                                        {
                                            statBase = userStat.value_;
                                            inProgressAch.statBases_[c.stat_] = statBase;
                                        }

                                        value = userStat.value_ - statBase;
                                    }

                                    switch (c.comparison_)
                                    {
                                        case Comparison.Equal: ratios.Add(value == c.value_ ? 1 : 0); break;
                                        case Comparison.Greater: 
                                        // Count-style goals show partial progress, value over
                                        // target; the other comparisons show only met (1) or not
                                        // met (0). Example: 5 toward GreaterEqual 10 gives 0.5.
                                        case Comparison.GreaterEqual: ratios.Add((float)value / (float)c.value_); break;
                                        case Comparison.Less: ratios.Add(value < c.value_ ? 1 : 0); break;
                                        case Comparison.LessEqual: ratios.Add(value <= c.value_ ? 1 : 0); break;
                                        case Comparison.NotEqual: ratios.Add(value != c.value_ ? 1 : 0); break;
                                    }
                                }
                                else
                                {
                                    ratios.Add(0);
                                }
                            }

                            // The displayed ratio is the plain mean of the condition ratios.
                            // Example: 0.5 and 1 give 0.75. With no conditions it stays 0.
                            float ratio = 0;

                            if (ratios.Count > 0)
                            {
                                for (int index2 = 0; index2 < ratios.Count; index2++)
                                {
                                    ratio += ratios[index2];
                                }
                                ratio /= ratios.Count;
                            }
                            
                            if(!isStatWiped)
                            {
                                addActions.Add(() =>
                                    onCreateStub(ach.id_, GetText(ach.title_), GetText(ach.desc_), ratio, rewards, quantities, ach.image_));
                            }
                        }
                    }
                }
            }
        }

        // Called with the final count before any stub callback runs.
        onCreateList(addActions.Count);

        for (int index = 0; index < addActions.Count; index++)
        {
            addActions[index]();
        }
    }

    ////
    // Helpers
    private static void RefreshDate()
    {
        // utcNow is refreshed on every call; the day, week and month numbers are recomputed only
        // under the hour check against lastCachedDate.
        utcNow = DateTime.UtcNow;

        if (lastCachedDate.AddHours(1) < utcNow)
        {
            year = utcNow.Year;
            // Day number: day of year plus 365 per year. Example: day 10 of 2024 gives 10 + 738760
            // = 738770.
            day = utcNow.DayOfYear + year * 365;
            // Week of the year from the invariant calendar, with weeks starting on Sunday and week
            // 1 containing January 1.
            week = CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(utcNow, CalendarWeekRule.FirstDay, DayOfWeek.Sunday);
            // Month number: month plus 12 per year. Example: March 2024 gives 3 + 24288 = 24291.
            month = utcNow.Month + year * 12;
        }
    }

    /// <summary>
    /// Text with the 't9n:' prefix is replaced by the Translation lookup of the rest of the text;
    /// any other text is returned unchanged.
    /// </summary>
    private static string GetText(string text)
    {
        if (DraranorString.StartsWith(text, "t9n:"))
            return Translation.Get(text.Substring(4));

        return text;
    }

    ////
    // Vars

    private const string MissionsFilename = "missions.json";
    private const string UserFileName = "user-missions";

    /// <summary>
    /// Replaced whole by Update when a downloaded config is accepted; no code edits it in place.
    /// </summary>
    private static Config config_ = null;
    private static string[] shippedStats;

    private static DownloadCache cache;
    private static StatsCollection statsCollection_;
    /// <summary>
    /// Loaded or created in Awake; every static API call that reads user_ depends on that.
    /// </summary>
    private static User user_;

    /// <summary>
    /// Created in Awake; filled by AddStatMod and drained by ApplyStatMods.
    /// </summary>
    private static Queue<StatMod> statMods_;
    /// <summary>
    /// Time.time of the last progressive poll, which Update uses for its 2.5-second interval.
    /// </summary>
    private float lastProgressiveStatUpdate;

    /// <summary>
    /// Starts at 0 with a maximum of 32; each count lets Update run one queued main-thread action.
    /// </summary>
    private static Semaphore semRequest = new Semaphore(0, 0x20);
	private static readonly Queue<Action> UpdateOnMainThreadActions = new Queue<Action>();

    /// <summary>
    /// Raised when SetOfferedReward stores a new offer.
    /// </summary>
    public static Action onRewardOffered;

    private static bool needsGrantDigitalProductItemFinalize = false;

    /// <summary>
    /// A downloaded config waiting for Update to swap it in on the main thread.
    /// </summary>
    private static Config nextConfig = null;

    /// <summary>
    /// True while a download is running; it keeps patchExpired false so that no second fetch
    /// starts.
    /// </summary>
    private static bool patching = false;
    private static DateTime patchContentExpires = DateTime.MinValue;

    /// <summary>
    /// Refreshed by RefreshDate; the time used for windows, completion dates and assignment times.
    /// </summary>
    public static DateTime utcNow;
    private static int year;
    /// <summary>
    /// Period numbers from RefreshDate; recurring set records and the day companion stats are
    /// compared against them.
    /// </summary>
    private static long day;
    private static long week;
    private static long month;

    /// <summary>
    /// Completions held back during a round, or held because no notification listener existed.
    /// </summary>
    private static List<CompletionStubContainer> pendingMissionCompletes = new List<CompletionStubContainer>();
    /// <summary>
    /// Rank-ups held back during a round until EndRound.
    /// </summary>
    private static List<CompletionStubContainer> pendingRankUps = new List<CompletionStubContainer>();

    private static bool bSavingRequired = false;
    /// <summary>
    /// Last absolute value reported for each progressive stat during the current round; cleared
    /// when the round ends.
    /// </summary>
    private static Dictionary<string,int> progressiveStats = new Dictionary<string, int>();

    /// <summary>
    /// Time base for the hourly recomputation check in RefreshDate.
    /// </summary>
    private static DateTime lastCachedDate = DateTime.MinValue;
}

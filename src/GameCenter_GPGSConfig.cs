/*
 * Loads achievement and leaderboard ID mappings from a JSON TextAsset at Global.ResourceRoot plus
 * "/config", once, on first access to instance. Each entry maps a config key to its Game Center
 * and Google Play Games IDs plus a sequential index. When the asset is missing, both dictionaries
 * are empty; when it exists but lacks a section, that property stays null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SocialPlatforms;
using GooglePlayGames;

public class GameCenter_GPGSConfig {
    static GameCenter_GPGSConfig _instance;

    GameCenter_GPGSConfig() {
        string levelsJsonPath = Global.ResourceRoot + "/config";

        TextAsset aJson = Resources.Load<TextAsset>( levelsJsonPath );
        if( aJson != null ) {
            Dictionary<string, object> config = MiniJSON.Json.Deserialize(aJson.ToString()) as Dictionary<string, object>;
            
            object jAchievements;
            if( config.TryGetValue( "achievements", out jAchievements) ) {
                // The index restarts at 0 for each section and follows the enumeration order of
                // the deserialized object, so the first achievement gets 0, the next 1.
                int aIx = 0;
                Dictionary<string, object> jAchievementsD = jAchievements as Dictionary<string, object>;
                achievements = new Dictionary<string, Achievement>(jAchievementsD.Count);
                foreach( KeyValuePair<string, object> kvp in jAchievementsD ) {
                    Dictionary<string, object> jAchievementsaJson = kvp.Value as Dictionary<string, object>;
                    Achievement a = new Achievement();
                    // A missing gcID or gpgsID key throws from the indexer, while a value that is
                    // not a string becomes null through the as cast.
                    a.gamecenterID = jAchievementsaJson["gcID"] as string;
                    a.gpgsID = jAchievementsaJson["gpgsID"] as string;
                    a.id = aIx++;
                    achievements.Add( kvp.Key, a);
                }
            }

            object jLeaderboards;
            if( config.TryGetValue( "leaderboards", out jLeaderboards ) ) {
                int aIx = 0;
                Dictionary<string, object> jLeaderboardsD = jLeaderboards as Dictionary<string, object>;
                leaderboards = new Dictionary<string, Leaderboard>(jLeaderboardsD.Count);
                foreach( KeyValuePair<string, object> kvp in jLeaderboardsD ) {
                    Dictionary<string, object> jLeaderboardaJson = kvp.Value as Dictionary<string, object>;
                    Leaderboard a = new Leaderboard();
                    a.gamecenterID = jLeaderboardaJson["gcID"] as string;
                    a.gpgsID = jLeaderboardaJson["gpgsID"] as string;
                    a.id = aIx++;
                    leaderboards.Add( kvp.Key, a);
                }
            }
        } else {
            achievements = new Dictionary<string, Achievement>();
            leaderboards = new Dictionary<string, Leaderboard>();
        }
    }

    /// <summary>
    /// Created on first access; every later access returns the same object, so the config file is
    /// read only once.
    /// </summary>
    public static GameCenter_GPGSConfig instance {
        get {
            if( _instance == null ) {
                _instance = new GameCenter_GPGSConfig();
            }

            return _instance;
        }
    }

    public Dictionary<string, Achievement> achievements {
        get;
        private set;
    }

    public Dictionary<string, Leaderboard> leaderboards {
        get;
        private set;
    }

    public class Achievement {
        public string gamecenterID;
        public string gpgsID;
        public int id;
    }

    public class Leaderboard {
        public string gamecenterID;
        public string gpgsID;
        public int id;
    }
}

// Keeping the save game in Google Play Games' saved games as well as on the phone. Brakes keeps its save on
// the phone only (GameData's file under the files folder), so this is off unless a build turns it on before
// GameCenter_GPGSManager starts, which then asks the Play Games client for saved games.
public static class DraranorCloudSave
{
	public static bool active = false;
}

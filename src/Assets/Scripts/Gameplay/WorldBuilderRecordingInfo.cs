using System.IO;

// The world a replay was recorded in: WorldBuilder's seed and the hashes of the rules it built with.
public class WorldBuilderRecordingInfo
{
	public int seed = -1;
	public string rulesHash;
	public string propRulesHash;

	public void Write(BinaryWriter bout)
	{
		bout.Write(seed);
		bout.Write(rulesHash ?? "");
		bout.Write(propRulesHash ?? "");
	}

	public void Read(BinaryReader bin)
	{
		seed = bin.ReadInt32();
		rulesHash = bin.ReadString();
		propRulesHash = bin.ReadString();
	}

	// A replay can only be rebuilt with the rules it was recorded with.
	public bool VerifyRulesCanLoad()
	{
		return rulesHash == WorldBuilder.GetRules().hash && propRulesHash == WorldBuilder.GetPropRules().hash;
	}
}

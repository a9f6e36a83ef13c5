using System;
using UnityEngine;

// The riders a vehicle can carry (0 = Phil, 1 = Anita) and the prefab of each.
public class DriverInfoSet : ScriptableObject
{
	[Serializable]
	public class DriverInfo
	{
		public string id;
		public GameObject prefab;
	}

	public DriverInfo[] data;

	static DriverInfoSet _instance;

	public static DriverInfoSet instance
	{
		get
		{
			if (_instance == null)
				_instance = Resources.Load<DriverInfoSet>(Global.ResourceRoot + "/DriverSet");
			return _instance;
		}
	}
}

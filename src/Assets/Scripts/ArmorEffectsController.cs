/*
 * Shows armor rings around the player's vehicle while its armor ability is active. SetScale
 * parents this object to the vehicle body, centres it on the body's rendered bounds and scales it
 * just past the mesh size. UpdateState runs on game start and on armor pickup changes: it hides
 * every ring, then shows them all again if armor is still active. A crash or a cliff fall destroys
 * all armor through the ability manager.
 */
using UnityEngine;

public class ArmorEffectsController : MonoBehaviour
{
	public GameObject[] armorRings;
	
	Bounds vehicleBodyBounds;
	MeshRenderer myRenderer;
	Mesh myMesh;
	VehicleAbilityManager playerAbilities;
	
	public void SetScale(Transform parent)
	{
		myRenderer = parent.GetComponent<MeshRenderer>();
		myMesh = parent.GetComponent<MeshFilter>().mesh;
		vehicleBodyBounds = myMesh.bounds;
		transform.parent = parent;
		transform.position = myRenderer.bounds.center;
		// The scale is 1.05 times the mesh's local bounds, so a body 2 units wide gives an x scale
		// of 2.1 and the rings sit just outside it.
		transform.localScale = new Vector3(vehicleBodyBounds.size.x * 1.05f, vehicleBodyBounds.size.y * 1.05f, vehicleBodyBounds.size.z * 1.05f);
	}
	
	void Start()
	{
		if (GameManager.instance)
		{
			// playerAbilities is only assigned here, and both TurnOff and UpdateState read it.
			playerAbilities = GameManager.instance.playerVehicle.abilityManager;
		}
	}

	void OnEnable()
	{
		// Each subscription is undone in OnDisable so a disabled object gets no more event calls.
		GameManager.onGameStarted += UpdateState;
		VehicleAbilityManager.onPickupStatusChanged += ArmorUpdateListener;
		Vehicle.onVehicleCliffed += TurnOff;
		Vehicle.onVehicleCrashed += TurnOff;
	}
	
	void OnDisable()
	{
		GameManager.onGameStarted -= UpdateState;
		VehicleAbilityManager.onPickupStatusChanged -= ArmorUpdateListener;
		Vehicle.onVehicleCliffed -= TurnOff;
		Vehicle.onVehicleCrashed -= TurnOff;
	}
	
	
	void TurnOff()
	{
		playerAbilities.DestroyAllArmor();
	}
	
	void ArmorUpdateListener(Vehicle.Ability type, bool isOn)
	{
		// Ignore if this update wasn't for us	
		if (type != Vehicle.Ability.Armor) return;

		UpdateState();
	}
	
	void UpdateState()
	{
		// Clear just in case
		foreach(GameObject ring in armorRings)
		{
			ring.SetActive(false);
		}
		
		// Check for abilities
		if(playerAbilities.IsAbilityActive(Vehicle.Ability.Armor))
		{
			for (int i = 0; i < armorRings.Length; i++)
			{
				armorRings[i].SetActive(true);
			}
			vehicleBodyBounds = myMesh.bounds;
			// Only the first ring is moved to the centre of the renderer's world-space bounds.
			armorRings[0].transform.position = myRenderer.bounds.center;
		}
	}
}

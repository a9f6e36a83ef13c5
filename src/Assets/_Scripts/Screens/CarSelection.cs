using UnityEngine;

// The vehicle on the customisation scene's plinth: the car the vehicle screen is showing, standing still,
// its exhaust effects on while the vehicle screen is open.
public class CarSelection : MonoBehaviour
{
	int carIndex = -1;
	Vehicle car;
	bool fxActive = true;

	public void SetCar(int vehicleIndex)
	{
		// The car already shown is kept, not rebuilt.
		if (car != null && vehicleIndex == carIndex)
			return;
		if (car != null)
			Destroy(car.gameObject);

		carIndex = vehicleIndex;
		var carObj = Instantiate(VehicleInfoSet.instance.data[vehicleIndex].LoadPrefab(), transform);
		carObj.transform.localPosition = Vector3.zero;
		carObj.transform.localRotation = Quaternion.identity;
		// Includes inactive children, so no body of the car is left for physics to move off the
		// plinth.
		foreach (Rigidbody body in carObj.GetComponentsInChildren<Rigidbody>(true))
			body.isKinematic = true;
		car = carObj.GetComponent<Vehicle>();
		car.enabled = false;
		// The new car takes the last state asked for, even when SetFXActive was called before
		// there was any car.
		SetFXActive(fxActive);
	}

	public void SetFXActive(bool on)
	{
		fxActive = on;
		if (car == null)
			return;
		Transform exhaust = car.transform.Find("Body/FX/ExhaustFX");
		if (exhaust != null)
			exhaust.gameObject.SetActive(on);
	}
}

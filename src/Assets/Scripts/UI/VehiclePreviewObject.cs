// The preview of a vehicle: the vehicle prefab under a turnable root.
public class VehiclePreviewObject : ItemPreviewObject
{
}

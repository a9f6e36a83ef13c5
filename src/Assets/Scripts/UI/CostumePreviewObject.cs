// The preview of a costume: the rider doll wearing it, under a turnable root.
public class CostumePreviewObject : ItemPreviewObject
{
}

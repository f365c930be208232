/*
 * Maps item types to and from the relay's wire names.
 */
namespace TorroRa.Core.Model;

public static class ItemTypeExtensions
{
    public static string ToWire(this ItemType type) => type switch
    {
        ItemType.Text => "text",
        ItemType.Link => "link",
        ItemType.Image => "image",
        ItemType.File => "file",
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
    };

    public static ItemType FromWire(string wire) => wire switch
    {
        "text" => ItemType.Text,
        "link" => ItemType.Link,
        "image" => ItemType.Image,
        "file" => ItemType.File,
        _ => throw new ArgumentOutOfRangeException(nameof(wire), wire, "Unknown item type."),
    };
}

/*
 * Enumerates item kinds; Text is first, so it is the default value.
 */
namespace TorroRa.Core.Model;

/// <summary>Known item types: text, link, image, file.</summary>
public enum ItemType
{
    Text,
    Link,
    Image,
    File,
}

/*
 * Names the two image formats an item can carry, PNG and JPEG.
 */
namespace TorroRa.Core.Capture;

    public enum ItemImageFormat { Png, Jpeg }

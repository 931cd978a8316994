using System;
using System.Linq;

namespace Secretariat.Core.Zenbevia
{
  /// <summary>
  /// Event data for a received image; a handler sets Handled to true to stop later processing.
  /// </summary>
  public class ImageReceivedEventArgs : EventArgs
  {
    /// <summary>
    /// This is the images as an ulencoded byte array; needs to be base64 encoded to pass this along
    /// </summary>
    public byte[] Image { get; } // was a string but since resize available, send as byte array

    /// <summary>
    /// The result set from the iotserver tbl_image_iajs call
    /// if this is also null then something inconsistent has happened
    /// </summary>
    public string ImageData { get; }

    /// <summary>
    /// Derived from inspecting the XML
    /// This is the string that contains all the measurement information that ISN'T stored on
    /// the iotserver in tbl_image_iajs
    /// it is meant to be displayed by the user... 
    /// perhaps in a grid
    /// but should not be stored on the device
    /// Currently (2016 AUG 04 9:24am) expected to be a rectangle measurement mm, mm
    /// </summary>
    public string ImageMeasurements { get; }

    /// <summary>This is the <b>UTC</b> timestamp from the DataTransmittedTimeUtc field in the incoming XML - set to null if not found</summary>
    public DateTime? Timestamp { get; }

    /// <summary>
    /// Normally just let this go forward, but set to true to halt eventHandler
    /// </summary>
    public bool Handled { get; set; }

    /// <summary>
    /// Timestamp may be left null when the incoming XML has none.
    /// </summary>
    public ImageReceivedEventArgs(byte[] image, string imageData, string imageMeasurements, DateTime? timestamp = null)
    {
      Image = image;
      ImageData = imageData;
      ImageMeasurements = imageMeasurements;
      Timestamp = timestamp;
    }
  }
}

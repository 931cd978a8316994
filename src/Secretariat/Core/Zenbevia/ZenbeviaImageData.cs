using System;

namespace Secretariat.Core.Zenbevia
{
  /// <summary>
  /// Holds one received image's upload id, raw data, measurement text and date.
  /// </summary>
  public class ZenbeviaImageData 
  {
    /// <summary>
    /// The output of the image upload (ImageData in ImageReceivedEvent)
    /// </summary>
    public string ImageId { get; set; }

    /// <summary>
    /// This is the raw data string that is sent in Azure MQ (in the property ImageData in ImageReceivedEvent)
    /// </summary>
    public string ImageData { get; set; }

    /// <summary>
    /// This is the string element (line 2 in the quoted section inside type) that contains measurement data
    /// </summary>
    public string ImageMeasurements { get; set; }

    /// <summary>
    /// Must be supplied with calling method
    /// Date of image
    /// </summary>
    public DateTime? Timestamp { get; set; }
  }
}

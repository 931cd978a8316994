/*
 * Console check of an image-receiving service. It starts the receiver with a handler that prints
 * each image and marks it handled, then pings the web service at the configured URL. Next it sends
 * a generated PNG, with settings and measurement text, through the device-side tools. It returns 0
 * on success or 1 after printing the exception, and the finally block stops the receiver either
 * way.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.ServiceModel;
using LorroMex.Logging;
using Secretariat.Core.Zenbevia;
using Secretariat.Zenbevia;

static class Program
{
    static int Main()
    {
        // Debug and Trace share their listeners, so the Debug.WriteLine lines written by
        // DebugLogger also reach the console.
        Trace.Listeners.Add(new ConsoleTraceListener());
        var logger = new DebugLogger();
        IZenbeviaCommunication zenbevia = new ZenbeviaCommunication(logger);
        zenbevia.ImageReceived += (s, e) =>
        {
            Console.WriteLine($"ImageReceived: {e.Image.Length} bytes PNG, settings '{e.ImageData}', measurements '{e.ImageMeasurements}'");
            e.Handled = true;
        };
        try
        {
            zenbevia.Start();
            var url = JuniperSideTools.JuniperWebServiceUrl();
            using (var client = new JuniperSideServiceClient(new BasicHttpBinding(), new EndpointAddress(url)))
                Console.WriteLine($"Ping {url}: {client.Ping()}");
            using (var device = new ZenbeviaSideTools(logger))
                device.SendImage(BuildImage(), "<ImageSettings Depth=\"60\"/>", "10.2 mm, 12.4 mm");
            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"FAILED: {ex.GetType().FullName}: {ex.Message}");
            return 1;
        }
        finally
        {
            zenbevia.Stop();
        }
    }

    static byte[] BuildImage()
    {
        using (var bitmap = new Bitmap(64, 48))
        using (var stream = new MemoryStream())
        {
            for (int x = 0; x < bitmap.Width; x++)
                for (int y = 0; y < bitmap.Height; y++)
                    bitmap.SetPixel(x, y, Color.FromArgb(x * 4, x * 4, y * 5));
            bitmap.Save(stream, ImageFormat.Png);
            return stream.ToArray();
        }
    }
}

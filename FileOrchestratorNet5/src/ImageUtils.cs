/*
 * Captures the screen to PNG files or to an AVI recording, and shrinks images to fixed-size PNG
 * thumbnails. getScreenParams reads the screen size from GDI into shared static properties, and
 * SaveScreenshot and each new Recorder call it before sizing their bitmaps. StartRecorder creates
 * a Recorder, whose constructor opens the AVI writer and starts a background thread. That thread
 * grabs a frame, writes it asynchronously and sleeps until the next frame is due. StopRecorder
 * disposes the recorder, which signals the thread, waits for it and closes the file; when the
 * screen cannot be copied, a frame with centred text is drawn instead.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Windows.Storage;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SharpAvi;
using System.Collections.Generic;

public static class ImageUtils
{
    /// <summary>
    /// The one recording shared by StartRecorder and StopRecorder; null when none is running.
    /// </summary>
    static Recorder recorder;
    /// <summary>
    /// Index values passed to GetDeviceCaps; only HORZRES, VERTRES, DESKTOPHORZRES and
    /// DESKTOPVERTRES are read here.
    /// </summary>
    public enum DeviceCap
    {
        // http://pinvoke.net/default.aspx/gdi32/GetDeviceCaps.html
        HORZRES = 8,
        VERTRES = 10,
        PHYSICALWIDTH = 110, // physical width in device pixels
        PHYSICALHEIGHT = 111, // physical height in device pixels
        PHYSICALOFFSETX = 112,
        PHYSICALOFFSETY = 113,
        SCALINGFACTORX = 114,
        SCALINGFACTORY = 115,
        DESKTOPVERTRES = 117,
        DESKTOPHORZRES = 118,
    }


    [DllImport("gdi32.dll")]
    static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

    /// <summary>
    /// Screen size from HORZRES/VERTRES; under DPI virtualization this can be smaller than
    /// PhysicalSize.
    /// </summary>
    public static Size LogicalSize {get; set;}

    /// <summary>
    /// Real desktop pixel size from DESKTOPHORZRES/DESKTOPVERTRES; every capture bitmap and AVI
    /// frame is sized from this.
    /// </summary>
    public static Size PhysicalSize {get; set;}

    /// <summary>
    /// Ratio of PhysicalSize.Height to LogicalSize.Height; it stays 1 until getScreenParams runs,
    /// and Recorder only logs it.
    /// </summary>
    public static float scale {get; set;} = 1f;

    public static void getScreenParams() {
        // A Graphics for the null window handle gives a device context for the whole screen; the
        // HDC is released inside the using block, before the Graphics is disposed.
        using (Graphics screen = Graphics.FromHwnd(IntPtr.Zero)) {
        IntPtr hdc = screen.GetHdc();
        ImageUtils.LogicalSize = new Size(GetDeviceCaps(hdc,(int) ImageUtils.DeviceCap.HORZRES),GetDeviceCaps(hdc,(int) ImageUtils.DeviceCap.VERTRES));
        ImageUtils.PhysicalSize = new Size(GetDeviceCaps(hdc,(int) ImageUtils.DeviceCap.DESKTOPHORZRES),GetDeviceCaps(hdc,(int) ImageUtils.DeviceCap.DESKTOPVERTRES));
        screen.ReleaseHdc(hdc);
        }
        // Example: a 3840x2160 display that reports 2560x1440 logical gives 2160 / 1440 = 1.5.
        scale = (float)PhysicalSize.Height / LogicalSize.Height;
    }


    /// <summary>
    /// Extension that decodes the image through GDI+, stretches it to exactly 128x64 without
    /// keeping the aspect ratio, saves it as PNG named "resized-" plus the source name, and returns
    /// the new file.
    /// </summary>
    public async static Task<StorageFile> CreateThumbnail(this StorageFile FileForProcess)
    {
        int width = 128;
        int height = 64;
        var file = FileForProcess.Path;
        var name = FileForProcess.Name;
        // The PNG is written beside the source whatever the source's extension.
        var newfilename = Path.Combine(Path.GetDirectoryName(file), "resized-" + name);
        using (var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read))
        {
            using (var srcImage = new Bitmap(fileStream))
            {
                using(var newImage = new Bitmap(width, height))
                using(var graphics = Graphics.FromImage(newImage))
                {
                    // Setup the graphics to produce a high quality image
                    graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    // SourceCopy replaces destination pixels, alpha included, instead of blending
                    // them with the blank canvas.
                    graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
        
                    // Redraw the image, resizing and using the graphics settings specified above
                    graphics.DrawImage(srcImage, 0, 0, width, height);
        
                    // Save the newly created and resized image to the output steam
                    newImage.Save(newfilename, ImageFormat.Png);
                }
            }
        }

        // Re-opens the written PNG through the WinRT storage API, so the caller gets a StorageFile
        // like the input.
        return await StorageFile.GetFileFromPathAsync(newfilename);
    }   

    public static void SaveScreenshot(string path)
    {
        // Refreshes the screen parameters first, so the PNG matches the current physical desktop
        // size.
        getScreenParams();
        int h = PhysicalSize.Height;
        int w = PhysicalSize.Width;
        using (Bitmap bit = new Bitmap(w, h))
        {
            using(Graphics g = Graphics.FromImage(bit))
                {
                    // When the desktop cannot be copied an exception is thrown; the catch draws
                    // the message and a border so a PNG is still written.
                    try {
                    // SourceCopy alone: CopyFromScreen refuses SourceCopy | CaptureBlt, which is not one of its values.
                    g.CopyFromScreen(Point.Empty, Point.Empty, new Size(w, h), CopyPixelOperation.SourceCopy);
                    g.Flush();
                } catch {
                    string txt = "Screen locked";
                    using (Font arialFont = new Font("Arial", 32, FontStyle.Bold, GraphicsUnit.Pixel))
                    using (StringFormat format = new StringFormat())
                 {
                    Rectangle bounds = new Rectangle(0, 0, w, h);
                    format.Alignment = StringAlignment.Center;
                    format.LineAlignment = StringAlignment.Center;
                    g.DrawString(txt, arialFont, Brushes.Blue, bounds, format); // This is how I got it to draw into the middle
                    g.DrawRectangle(Pens.Black, bounds); // Consider this optional   
                 }
                }
            }
            // Save runs after the Graphics is disposed, so all drawing is already in the bitmap.
            bit.Save(path, ImageFormat.Png);
        }
    }

    /// <summary>
    /// Fixed settings: 4 frames per second, Motion JPEG at quality 70. The AVI is closed only when
    /// StopRecorder disposes the recorder.
    /// </summary>
    public static void StartRecorder(string path) {
        recorder = new Recorder(path, 4, KnownFourCCs.Codecs.MotionJpeg, 70);
    }

    public static void StopRecorder()
    {
        // Safe to call when nothing was started, or again after a stop.
        recorder?.Dispose();
        recorder = null;
    }
    
 }

/// <summary>
/// Records the screen into an AVI file from construction until Dispose. The thread started by the
/// constructor does every capture and write; Dispose stops it and closes the writer.
/// </summary>
public class Recorder : IDisposable
{ 
   private readonly AviWriter writer;
   private readonly IAviVideoStream videoStream;
   private readonly Thread screenThread;
   public string FileName;
   public int FramesPerSecond;
   public int Quality;
   /// <summary>
   /// Signalled by Dispose; the capture loop waits on it with a timeout, so the same wait both
   /// paces frames and ends the loop.
   /// </summary>
   private readonly ManualResetEvent stopThread = new ManualResetEvent(false);
   private FourCC Codec;
   public  int Height {get; private set;}
   public int Width {get; private set;}

   /// <summary>
   /// Frame size written to the AVI. The constructor sets it equal to Width and Height, so capture
   /// is copied 1:1, but GetScreenBuffer scales if the two differ.
   /// </summary>
   public int AviHeight {get; private set;}
   public int AviWidth {get; private set;}
   public Recorder(string filename, int FrameRate, FourCC Encoder, int Quality)
   {
        FileName = filename;
        FramesPerSecond = FrameRate;
        Codec = Encoder;
        this.Quality = Quality;
        // The physical size is read only here, so every frame of this recording has the size the
        // screen had at construction.
        ImageUtils.getScreenParams();
        this.Height = ImageUtils.PhysicalSize.Height;
        this.Width = ImageUtils.PhysicalSize.Width;
        float scale = ImageUtils.scale; 
        this.AviWidth = this.Width;
        this.AviHeight = this.Height;
       Console.WriteLine($"Start recorder {filename} fps:{FrameRate} quality: {Quality} scale: {scale}");
      // EmitIndex1 has the writer also write the idx1 index in addition to its other indexing.
      writer = new AviWriter(FileName)
      {
         FramesPerSecond = this.FramesPerSecond,
         EmitIndex1 = true,
      };
      // Codec picks the stream type: uncompressed and Motion JPEG get their own streams, and any
      // other FourCC goes to the MPEG-4 encoder as the codec to use.
      if (Codec == KnownFourCCs.Codecs.Uncompressed) {
        videoStream = writer.AddUncompressedVideoStream(this.AviWidth, this.AviHeight);
      } else
      if (Codec == KnownFourCCs.Codecs.MotionJpeg) {
          videoStream = writer.AddMotionJpegVideoStream(this.AviWidth, this.AviHeight, this.Quality);
      }
      else {
         // forceSingleThreadedAccess asks SharpAvi to route all encoder calls through a single
         // thread.
         videoStream = writer.AddMpeg4VideoStream(this.AviWidth, this.AviHeight, (double)writer.FramesPerSecond, quality: Quality, codec: this.Codec, forceSingleThreadedAccess: true);
      }

       videoStream.Name = "CaptureScreen";

       // A background thread does not keep the process alive; it starts before the constructor
       // returns, so capture begins at once.
       screenThread = new Thread(RecordScreen)
                                   {
                                       Name = typeof(Recorder).Name + ".RecordScreen",
                                       IsBackground = true
                                   };
      screenThread.Start();
   }

   /// <summary>
   /// Order matters: signal, then Join so the loop finishes its last pending write, then Close the
   /// writer so nothing is written after it, and only then dispose the event the thread waited on.
   /// </summary>
   public void Dispose()
   {
       stopThread.Set();
       screenThread.Join();
       writer.Close();
       stopThread.Dispose();
   }

   
   /// <summary>
   /// Alternative loop that paces each frame from that frame's own start time, so overruns add up;
   /// the thread runs RecordScreen, not this.
   /// </summary>
   void RecordScreenV1()
   {
        var frameInterval = TimeSpan.FromSeconds(1.0 / (double)writer.FramesPerSecond);
         // Four bytes per pixel for 32-bit frames: 1920x1080 needs 8,294,400 bytes.
         var buffer = new byte[this.AviWidth*this.AviHeight*4];
         Task videoWriteTask = null;
         var timeTillWriting = TimeSpan.Zero;
         while (!stopThread.WaitOne(timeTillWriting))
         {
            var writeTime = DateTime.Now;

            GetScreenBuffer(buffer);

            // Waits for the previous asynchronous write before issuing another, so at most one
            // write is pending.
            videoWriteTask?.Wait();
            
            videoWriteTask = videoStream.WriteFrameAsync(true, buffer, 0, buffer.Length);

            timeTillWriting = writeTime + frameInterval - DateTime.Now;
            if (timeTillWriting < TimeSpan.Zero) {
                timeTillWriting = TimeSpan.Zero;
            }
         }  
         videoWriteTask?.Wait(); 

   }

   /// <summary>
   /// Thread body. Frames are timed against a stopwatch, not per-frame delays: after frame n the
   /// wait is n / fps minus the elapsed seconds. At 4 fps, after the third frame at 0.6 s it waits
   /// 0.75 - 0.6 = 0.15 s; slow captures get zero waits until the loop catches up.
   /// </summary>
   void RecordScreen()
   {
         var stopWatch = new System.Diagnostics.Stopwatch();
         var buffer = new byte[this.AviWidth*this.AviHeight*4];
         Task videoWriteTask = null;
         var isFirstFrame = true;
         var frameCount = 0;
         var timeTillNextFrame = TimeSpan.Zero;
         stopWatch.Start();
         // WaitOne returns true once Dispose signals, which ends the loop; otherwise it returns
         // false after the timeout and the next frame is taken. The first pass waits zero.
         while (!stopThread.WaitOne(timeTillNextFrame))
         {
            GetScreenBuffer(buffer);
            frameCount++;

            // No task exists before the first write; after it, each write is awaited before the
            // next is issued.
            if (!isFirstFrame) {
                videoWriteTask.Wait();
            }
            
            // Every frame is marked as a key frame.
            videoWriteTask = videoStream.WriteFrameAsync(true, buffer, 0, buffer.Length);

            timeTillNextFrame = TimeSpan.FromSeconds(frameCount/(double)writer.FramesPerSecond - stopWatch.Elapsed.TotalSeconds);
            // Lateness is clamped to zero because WaitOne rejects negative timeouts other than -1
            // ms, and -1 ms would mean waiting forever.
            if (timeTillNextFrame < TimeSpan.Zero) {
                timeTillNextFrame = TimeSpan.Zero;
            }
            isFirstFrame = false;
         }  
           stopWatch.Stop();
         // Waits for the last write, so Dispose's Join returns only after every frame has reached
         // the writer.
         if (!isFirstFrame) {
                videoWriteTask.Wait(); 
            }    
        
   }

   /// <summary>
   /// Fills Buffer with one frame of raw 32-bit pixels. The screen is copied at physical size,
   /// drawn into an AviWidth x AviHeight bitmap with nearest-neighbour scaling, then locked and
   /// copied out; Buffer must hold AviWidth * AviHeight * 4 bytes.
   /// </summary>
   public void GetScreenBuffer(byte[] Buffer)
   {
        using (var bitmap = new Bitmap(this.AviWidth, this.AviHeight))
        using (var graphics = Graphics.FromImage(bitmap))
        using (Bitmap bit = new Bitmap(this.Width, this.Height))
        {
            using(Graphics g = Graphics.FromImage(bit))
                {
                    try {
                    // All drawing into the frame bitmap sits inside the try, so a failed screen
                    // copy gives a blank frame with the message drawn over it.
                    g.CopyFromScreen(Point.Empty, Point.Empty, new Size(this.Width, this.Height), CopyPixelOperation.SourceCopy);
                    g.Flush();
                    graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    graphics.DrawImage(bit, 0, 0, this.AviWidth, this.AviHeight);
                } catch {
                    string txt = "Screen locked";
                    using (Font arialFont = new Font("Arial", 32, FontStyle.Bold, GraphicsUnit.Pixel))
                    using (StringFormat format = new StringFormat())
                 {
                    Rectangle bounds = new Rectangle(0, 0, this.AviWidth, this.AviHeight);
                    format.Alignment = StringAlignment.Center;
                    format.LineAlignment = StringAlignment.Center;
                    graphics.DrawString(txt, arialFont, Brushes.Blue, bounds, format); // This is how I got it to draw into the middle
                    graphics.DrawRectangle(Pens.Black, bounds); // Consider this optional   
                 }
                }
            }

            // For Format32bppRgb the stride is AviWidth * 4 bytes, so the rows are contiguous and
            // one Marshal.Copy of Buffer.Length bytes takes the whole frame.
            var bitmapdata = bitmap.LockBits(new Rectangle(0, 0, this.AviWidth, this.AviHeight),
                              ImageLockMode.ReadOnly,
                              PixelFormat.Format32bppRgb);
            Marshal.Copy(bitmapdata.Scan0, Buffer, 0, Buffer.Length);
            bitmap.UnlockBits(bitmapdata);
        }
   }

   /// <summary>
   /// Variant that copies the frame's PNG-encoded bytes into Buffer instead of raw pixels.
   /// </summary>
   public void GetScreenBuffer2(byte[] Buffer)
   {
        using (var bitmap = new Bitmap(this.AviWidth, this.AviHeight))
        using (var graphics = Graphics.FromImage(bitmap))
        using (Bitmap bit = new Bitmap(this.Width, this.Height))
        {
            using(Graphics g = Graphics.FromImage(bit))
                {
                    g.CopyFromScreen(Point.Empty, Point.Empty, new Size(this.Width, this.Height), CopyPixelOperation.SourceCopy);
                    g.Flush();
                    graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    graphics.DrawImage(bit, 0, 0, this.AviWidth, this.AviHeight);
                    BitmapToByteArray(bitmap).CopyTo(Buffer, 0);
                    
            }
        }
   }

   /// <summary>
   /// Encodes the bitmap as PNG into a new byte array.
   /// </summary>
   public byte[] BitmapToByteArray(Bitmap imageIn)
    {
       using (var ms = new MemoryStream())
         {
            imageIn.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            return ms.ToArray();
         }
    }

   public byte[] ImageToByteArray(Image imageIn) 
   { 
      using (var ms = new MemoryStream()) 
      { 
         // Encodes in the image's RawFormat, the format it was loaded from.
         imageIn.Save(ms, imageIn.RawFormat); 
         return ms.ToArray(); 
      } 
   } 

   public Image byteArrayToImage(Byte[] byteArrayIn)
    {
      // The MemoryStream is left open because GDI+ needs the source stream for as long as the
      // Image made from it is in use.
      return Image.FromStream(new MemoryStream(byteArrayIn));
    }
  
    public static byte[] converterDemo(Image x)
    {
        ImageConverter _imageConverter = new ImageConverter();
        return (byte[])_imageConverter.ConvertTo(x, typeof(byte[]));
    }
}

using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

public class OrchestratorTests
{
    /// <summary>
    /// Must equal the xsetroot colour #3366cc painted by PaintScreen; the screenshot and recording
    /// tests compare pixels against it.
    /// </summary>
    static readonly Color ScreenColour = Color.FromArgb(0x33, 0x66, 0xcc);

    static void PaintScreen()
    {
        using (var paint = Process.Start("xsetroot", "-solid #3366cc"))
        {
            paint.WaitForExit();
        }
    }

    static void WritePng(string path)
    {
        using (var image = new Bitmap(40, 30))
        using (var memory = new MemoryStream())
        {
            image.Save(memory, ImageFormat.Png);
            File.WriteAllBytes(path, memory.ToArray());
        }
    }

    /// <summary>
    /// The message member is itself a JSON string; its "record" object is returned.
    /// </summary>
    static JToken NextRecord(Orchestrator run) =>
        JObject.Parse((string)run.Expect("message", "process_instrument_file")["process_instrument_file"])["record"];

    static JArray Devices(JObject message) => (JArray)JObject.Parse((string)message["audio_info"])["currentDevices"];

    [Fact]
    public void Start_SendsZoomAudioAndDiskStateEvery1500ms_AndEndsWithItsInput()
    {
        using (var run = new Orchestrator())
        {
            run.Expect(line => line.Contains("Connection established - waiting for requests"));
            // Four devices, two output and two input, come from the shipped audio-endpoints.json.
            Assert.Equal(4, Devices(run.Expect("message", "zoom_active")).Count);
            Assert.NotNull(run.Expect("message", "drive_space")["drive_for_copy"]);
            var clock = Stopwatch.StartNew();
            run.Expect("message", "zoom_active");
            // The clock starts only after the first message is read, so the 1500 ms period is
            // checked loosely, between 700 and 4000 ms.
            Assert.InRange(clock.ElapsedMilliseconds, 700, 4000);
            Assert.True(run.CloseInput());
        }
    }

    [Fact]
    public void CheckPaths_AnswersEachPathsValidity()
    {
        using (var run = new Orchestrator())
        {
            var exe = Path.Combine(run.Outside, "device.exe");
            File.WriteAllText(exe, "");
            var missing = Path.Combine(run.Outside, "missing");
            // Expected validity: an existing exe and folder pass; empty paths pass for a
            // stethoscope, but an empty exe fails for a pulse oximeter; missing paths fail. One
            // failure makes "success" false.
            var checks = new[]
            {
                new { deviceType = "stethoscope", exePath = exe, dataPath = run.Outside },
                new { deviceType = "stethoscope", exePath = "", dataPath = "" },
                new { deviceType = "pulse_oximeter", exePath = "", dataPath = "" },
                new { deviceType = "pulse_oximeter", exePath = missing + ".exe", dataPath = missing },
            };
            run.Send(new { check_paths = JsonConvert.SerializeObject(checks) });
            var answer = run.Expect("response", "success");
            Assert.False((bool)answer["success"]);
            var data = JArray.Parse((string)answer["data"]);
            Assert.Equal(new[] { true, true, false, false }, data.Select(check => (bool)check["exePathValid"]));
            Assert.Equal(new[] { true, true, true, false }, data.Select(check => (bool)check["dataPathValid"]));

            run.Send(new { check_paths = JsonConvert.SerializeObject(checks.Take(2)) });
            Assert.True((bool)run.Expect("response", "success")["success"]);
        }
    }

    [Fact]
    public void WatchInstrument_MovesNewFilesIntoTheAppointment_WithThumbnailOrPdf()
    {
        using (var run = new Orchestrator())
        {
            run.Send(new { appointment = "A-17" });
            run.Expect(line => line == "Set Appointment Id 'A-17'");
            run.Send(new { appointment_path = run.Appointment });
            run.Send(new { watch_instrument = JsonConvert.SerializeObject(new { instrument = "otoscope", filter = "*.*" }) });
            // Without a path the watch request is refused.
            Assert.False((bool)run.Expect("response", "success")["success"]);
            run.Send(new { watch_instrument = JsonConvert.SerializeObject(new { instrument = "otoscope", path = run.Outside, filter = "*.*" }) });
            Assert.True((bool)run.Expect("response", "success")["success"]);

            var source = Path.Combine(run.Outside, "ear.png");
            // Written elsewhere and moved in, so the watcher sees a complete file at once.
            WritePng(Path.Combine(run.DataHome, "ear.png"));
            File.Move(Path.Combine(run.DataHome, "ear.png"), source);
            Thread.Sleep(200);
            // A new folder must not yield a record, or NextRecord would return it instead of the
            // one for ear.png.
            Directory.CreateDirectory(Path.Combine(run.Outside, "photos"));
            var record = NextRecord(run);
            Assert.True((bool)record["success"] && (bool)record["needCopyFromSource"] && (bool)record["copySuccess"] && (bool)record["deleteAfterCopySuccess"]);
            var copy = (string)record["filePath"];
            Assert.Equal(run.Appointment, Path.GetDirectoryName(copy));
            // Copies are named instrument, six digits, a dot, three digits, then the source name.
            Assert.Matches(@"^otoscope_\d{6}\.\d{3}_ear\.png$", Path.GetFileName(copy));
            Assert.True(File.Exists(copy));
            Assert.False(File.Exists(source));
            Assert.Equal(Path.Combine(run.Appointment, "resized-" + Path.GetFileName(copy)), (string)record["thumbnail"]);
            using (var thumbnail = new Bitmap((string)record["thumbnail"]))
            {
                // The thumbnail is 128x64 even though the source is 40x30.
                Assert.Equal(new Size(128, 64), thumbnail.Size);
            }

            WritePng(Path.Combine(run.Outside, "patient_form_1.png"));
            record = NextRecord(run);
            Assert.True((bool)record["pdfSuccess"]);
            Assert.EndsWith("_patient_form_1.pdf", (string)record["filePath"]);
            Assert.StartsWith("%PDF", File.ReadAllText((string)record["filePath"]));
            // prePdfPath names the image that was converted; it is removed once the PDF exists.
            Assert.False(File.Exists((string)record["prePdfPath"]));
        }
    }

    [Fact]
    public void WatchLocalStethoscopeAndUltrasound_ReportChangedFiles_UntilStopped()
    {
        using (var run = new Orchestrator())
        {
            var local = Directory.CreateDirectory(Path.Combine(run.LocalFolder, "records")).FullName;
            var audio = Directory.CreateDirectory(Path.Combine(run.Outside, "audio")).FullName;
            var video = Directory.CreateDirectory(Path.Combine(run.Outside, "video")).FullName;
            run.Send(new { appointment_path = run.Appointment });
            run.Send(new { watch_local = local });
            run.Send(new { watch_stethoscope = run.Outside });
            run.Send(new { watch_ultrasound = audio + "," + video });
            // Waits until the last watcher reports it is set up, so the files written below are
            // not missed. The ultrasound folders are separated by a comma.
            run.Expect(line => line.EndsWith("for '*.mp4'"));

            File.WriteAllText(Path.Combine(run.Outside, "stethoscope1.wav"), "sound");
            var message = run.Expect("message", "process_file", m => (string)m["instrument"] == "stethoscope");
            Assert.Equal(Path.Combine(run.Appointment, "stethoscope1.wav"), (string)message["process_file"]);
            Assert.True(File.Exists((string)message["process_file"]));

            WritePng(Path.Combine(local, "patient_form_2.png"));
            message = run.Expect("message", "process_file", m => (string)m["instrument"] == "form");
            // Forms in the local folder stay there as a PDF with a "resized-" PNG thumbnail, while
            // stethoscope and ultrasound files go to the appointment folder under their own names.
            Assert.Equal(Path.Combine(local, "patient_form_2.pdf"), (string)message["process_file"]);
            Assert.Equal(Path.Combine(local, "resized-patient_form_2.png"), (string)message["process_file_thumb"]);
            Assert.True(File.Exists((string)message["process_file"]));

            File.WriteAllText(Path.Combine(video, "scan.mp4"), "video");
            message = run.Expect("message", "process_file", m => (string)m["instrument"] == "ultrasound");
            Assert.Equal(Path.Combine(run.Appointment, "scan.mp4"), (string)message["process_file"]);

            run.Send(new { stop_watch_files = "" });
            run.Expect(line => line.StartsWith("Received message 'stop_watch_files'"));
            File.WriteAllText(Path.Combine(run.Outside, "stethoscope2.wav"), "sound");
            // After stop_watch_files, no process_file message may arrive before Expect times out.
            Assert.Throws<TimeoutException>(() => run.Expect("message", "process_file", null, 3));
        }
    }

    [Fact]
    public void StartProcess_PassesTheArgument_EndsThePreviousProgram_AndClearsTheInstrumentFolderOnExit()
    {
        using (var run = new Orchestrator())
        {
            var program = Path.Combine(run.DataHome, "instrument.sh");
            // The script appends "argument count:first argument" to <script>.log. With an argument
            // it execs sleep 60, so it keeps running until the next start_process ends it; without
            // one it exits after 1 second.
            File.WriteAllText(program, "#!/bin/sh\necho \"$#:$1\" >> \"$0.log\"\n[ $# -gt 0 ] && exec sleep 60\nsleep 1\n");
            Process.Start("chmod", "+x " + program).WaitForExit();
            run.Send(new { watch_instrument = JsonConvert.SerializeObject(new { instrument = "otoscope", path = run.Outside, filter = ".jpg" }) });
            run.Expect("response", "success");
            File.WriteAllText(Path.Combine(run.Outside, "DEBUG_LOG.txt"), "log");
            var notes = Path.Combine(run.Outside, "notes.txt");
            File.WriteAllText(notes, "notes");

            // The value is program#argument#instrument; the argument part may be left out.
            run.Send(new { start_process = program + "#an argument#otoscope" });
            Assert.True(Programs.Eventually(() => File.Exists(program + ".log")));
            run.Send(new { start_process = program + "#otoscope" });
            // The expected line has two spaces before the instrument and must match exactly.
            run.Expect(line => line == "Process stopped  otoscope");
            // The folder is not cleared when the previous program is stopped; it is cleared only
            // once the second run exits. DEBUG_LOG.txt is kept, and notes.txt is removed even
            // though the ".jpg" filter does not match it.
            Assert.True(File.Exists(notes));
            Assert.Equal(new[] { "1:an argument", "0:" }, File.ReadAllLines(program + ".log"));
            Assert.True(Programs.Eventually(() => !File.Exists(notes)));
            Assert.True(File.Exists(Path.Combine(run.Outside, "DEBUG_LOG.txt")));
        }
    }

    [Fact]
    public void Screenshot_SavesThePngOfTheScreen_NamedAfterTheLastStartedProgram()
    {
        PaintScreen();
        using (var run = new Orchestrator())
        {
            run.Send(new { appointment_path = run.Appointment });
            // "camera" becomes the last started program's name, which the screenshot inserts
            // before the extension: screen.png becomes screen.camera.png.
            run.Send(new { start_process = "/bin/sleep#30#camera" });
            run.Send(new { screenshot = Path.Combine(run.Appointment, "screen.png") });
            var message = run.Expect("message", "process_file");
            Assert.Equal(Path.Combine(run.Appointment, "screen.camera.png"), (string)message["process_file"]);
            Assert.Equal(Path.Combine(run.Appointment, "resized-screen.camera.png"), (string)message["process_file_thumb"]);
            using (var screen = new Bitmap((string)message["process_file"]))
            {
                Assert.Equal(ScreenColour.ToArgb(), screen.GetPixel(screen.Width / 2, screen.Height / 2).ToArgb());
            }
        }
    }

    [Fact]
    public void RecordScreen_WritesAMotionJpegAvi_AndAnswersFalseForAMissingFolder()
    {
        PaintScreen();
        using (var run = new Orchestrator())
        {
            var movie = Path.Combine(run.Outside, "screen.avi");
            run.Send(new { record_screen = movie });
            Assert.True((bool)run.Expect("response", "success")["success"]);
            // At the 4 frames per second checked below, 2 seconds give about 8 frames; 4 to 12 are
            // accepted.
            Thread.Sleep(2000);
            run.Send(new { stop_record_screen = "" });
            // A second stop must be harmless; the requests that follow must still be answered.
            run.Send(new { stop_record_screen = "" });
            run.Send(new { record_screen = Path.Combine(run.Outside, "missing", "screen.avi") });
            Assert.False((bool)run.Expect("response", "success")["success"]);
            // An empty list answers true, which shows the service still responds.
            run.Send(new { check_paths = "[]" });
            Assert.True((bool)run.Expect("response", "success")["success"]);

            var data = File.ReadAllBytes(movie);
            var text = Encoding.ASCII.GetString(data);
            int Int(int at) => BitConverter.ToInt32(data, at);
            Assert.Equal("RIFF", text.Substring(0, 4));
            // The RIFF size excludes its own 8-byte id and size.
            Assert.Equal(data.Length - 8, Int(4));
            Assert.Equal("AVI ", text.Substring(8, 4));
            // Adding 8 skips each chunk's id and size to reach its data.
            int avih = text.IndexOf("avih") + 8, strh = text.IndexOf("strh") + 8, strf = text.IndexOf("strf") + 8;
            Assert.Equal("vidsMJPG", text.Substring(strh, 8));
            // In the stream header, scale is at +20 and rate at +24, so 1 and 4 mean 4/1 frames
            // per second.
            Assert.Equal((1, 4), (Int(strh + 20), Int(strh + 24)));
            // Width and height in the main header (+32, +36) must equal those of the stream format
            // (+4, +8), whose compression at +16 is MJPG.
            Assert.Equal((Int(avih + 32), Int(avih + 36), "MJPG"), (Int(strf + 4), Int(strf + 8), text.Substring(strf + 16, 4)));

            // The LIST size sits just before "movi" and counts from "movi" onward, so movi + size
            // is the list's end.
            int movi = text.IndexOf("movi"), moviEnd = movi + Int(movi - 4), frames = 0;
            // Each chunk is an 8-byte header plus data padded to an even length: a size of 1001
            // advances 8 + 1001 + 1 = 1010.
            for (int at = movi + 4; at < moviEnd; at += 8 + Int(at + 4) + Int(at + 4) % 2, frames++)
            {
                Assert.Equal("00dc", text.Substring(at, 4));
                // Every frame must start with the JPEG start-of-image bytes FF D8.
                Assert.Equal((0xFF, 0xD8), (data[at + 8], data[at + 9]));
            }
            Assert.InRange(frames, 4, 12);
            // The frame count at avih+16 must equal the chunks found.
            Assert.Equal(frames, Int(avih + 16));
            // idx1 holds 16 bytes per frame; the first entry's offset is 4, counted from "movi",
            // which is where the first chunk starts.
            Assert.Equal(("idx1", frames * 16, "00dc", 4), (text.Substring(moviEnd, 4), Int(moviEnd + 4), text.Substring(moviEnd + 8, 4), Int(moviEnd + 16)));

            // The first frame's data starts at movi+12, after "movi" and the chunk's id and size;
            // its length is the size at movi+8.
            using (var frame = new Bitmap(new MemoryStream(data, movi + 12, Int(movi + 8))))
            {
                var pixel = frame.GetPixel(frame.Width / 2, frame.Height / 2);
                // For #3366cc, B - R = 0xcc - 0x33 = 153; the range allows for JPEG loss.
                Assert.InRange(pixel.B - pixel.R, 120, 180);
            }
        }
    }

    [Fact]
    public void SwitchDefaultDevice_MakesTheEndpointTheDefaultOfItsDirection()
    {
        // The test rewrites the shipped endpoint file; the finally block restores it so other
        // tests still see four devices.
        var endpoints = Path.Combine(Programs.Root, "out", "FileOrchestratorNet5", "audio-endpoints.json");
        var shipped = File.ReadAllText(endpoints);
        try
        {
            using (var run = new Orchestrator())
            {
                var before = Devices(run.Expect("message", "audio_info"));
                Assert.Equal(new[] { "output", "output", "input", "input" }, before.Select(device => (string)device["type"]));
                var former = (string)before.First(device => (bool)device["active"])["id"];
                var chosen = (string)before.First(device => !(bool)device["active"])["id"];

                // An empty id must change nothing; only the request for the chosen id is awaited.
                run.Send(new { switch_default_device = "" });
                run.Send(new { switch_default_device = chosen });
                var after = Devices(run.Expect("message", "audio_info", m => Devices(m).Any(device => (string)device["id"] == chosen && (bool)device["active"])));
                Assert.False((bool)after.Single(device => (string)device["id"] == former)["active"]);
                // Switching acts within one direction, so exactly one input stays active.
                Assert.Single(after, device => (string)device["type"] == "input" && (bool)device["active"]);
                Assert.True((bool)JArray.Parse(File.ReadAllText(endpoints)).Single(device => (string)device["id"] == chosen)["default"]);

                // Keeping only Render endpoints must show up as two devices, so the file is reread
                // while running.
                File.WriteAllText(endpoints, new JArray(JArray.Parse(shipped).Where(device => (string)device["flow"] == "Render")).ToString());
                run.Expect("message", "audio_info", m => Devices(m).Count == 2);
            }
        }
        finally
        {
            File.WriteAllText(endpoints, shipped);
        }
    }
}

/*
 * Runs as a background companion process that talks to its packaged app through an app service
 * connection named CommunicationService and acts on the app's requests. Main starts a worker
 * thread and blocks. That thread opens the connection, starts two periodic status pushes, and
 * subscribes to power and session events. Connection_RequestReceived dispatches each incoming key:
 * folder watchers, launching one external program at a time, path checks, screen recording and
 * screenshots. Changed files and screenshots go through ProcessAndNotifyMainApp, which moves the
 * file into the appointment folder, builds thumbnails or PDFs and sends the result back. All state
 * is static and shared by these handlers, so appointment_path must arrive before any file is
 * processed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.AppService;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Newtonsoft.Json;
using Windows.Storage;
using FileOrchestrator;
using SharedClasses;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

namespace BackgroundProcess
{
class Program : System.Windows.Forms.ApplicationContext
{
/// <summary>
/// Shared by every sender in the class; it is created and opened once in ThreadProc, and all later
/// SendMessageAsync calls rely on that having happened.
/// </summary>
static AppServiceConnection connection = null;
/// <summary>
/// Set only by the appointment_path request. WatchInstrument hands it to each new InstrumentHolder,
/// and ProcessAndNotifyMainApp opens it as the destination folder. While it is still null, that
/// folder lookup throws and the error is logged instead of a message being sent.
/// </summary>
static string appointmentPath = null;

/// <summary>
/// Main blocks on this event. The only shutdown path shown is Connection_ServiceClosed killing the
/// process.
/// </summary>
static AutoResetEvent done = new AutoResetEvent(false);

/// <summary>
/// Name and process id of the one program launched through start_process. A new launch kills the
/// previous one, and the Exited handler clears both fields only while they still describe the
/// exiting process.
/// </summary>
static string LastStartedProcess=null;
static int LastStartedProcessId=0;
static Process process=null;

/// <summary>
/// Filled by WatchFiles and by WatchInstrument respectively, and emptied together by
/// StopWatchFiles.
/// </summary>
static List<WatcherHolder> appointmentWatchers = new List<WatcherHolder>();
static List<InstrumentHolder> instrumentHolders = new List<InstrumentHolder>();

/// <summary>
/// Starts analytics and crash reporting, runs ThreadProc on a separate thread, and then waits on
/// done so the process keeps running while the async handlers do the work.
/// </summary>
static void Main(string[] args)
{
    AppCenter.Start("APPCENTER_APP_SECRET", typeof(Analytics), typeof(Crashes));
    Analytics.TrackEvent("AppServiceStarted");
    var thread = new Thread(new ParameterizedThreadStart(ThreadProc));
    thread.Start(done);
    done.WaitOne();
}

/// <summary>
/// Setup order matters here. Both handlers are attached before OpenAsync so no request is missed,
/// and the periodic senders are registered only after ConnectToApp has awaited the open. The status
/// returned by ConnectToApp is not checked, so the periodic senders are registered even when the
/// connection did not open.
/// </summary>
private static async void ThreadProc(object unused)
{
    Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerChange;

    connection = new AppServiceConnection();
    connection.AppServiceName = "CommunicationService";
    connection.PackageFamilyName = Package.Current.Id.FamilyName;
    connection.RequestReceived += Connection_RequestReceived;
    connection.ServiceClosed += Connection_ServiceClosed;

    await ConnectToApp();

    // UpdateZoomInfo and DiskSpaceInfo are each passed to ExecutionPlan.Repeat with the value
    // 1500.
    ExecutionPlan.Repeat( 1500, UpdateZoomInfo);
    ExecutionPlan.Repeat( 1500, DiskSpaceInfo);

    SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;

}

/// <summary>
/// Forwards power transitions to the app. Resume is sent at once, while Suspend is sent after a
/// 1000 ms delay. Any other mode, such as a status change, sends nothing.
/// </summary>
private static async void OnPowerChange(object s, PowerModeChangedEventArgs e)
{
    Analytics.TrackEvent($"Service OnPowerChange {e.Mode}");

    var message = new ValueSet();
    switch (e.Mode)
    {
      case PowerModes.Resume:
        message.Add("power_resume", true);
        await connection.SendMessageAsync(message);
        break;
      case PowerModes.Suspend:
        message.Add("power_suspend", true);
        await Task.Delay(1000);
        await connection.SendMessageAsync(message);
        break;
    }
    
}


/// <summary>
/// Only a session lock is reported to the app as session_lock; an unlock is just logged. The
/// console background is reset afterwards, but the foreground stays white.
/// </summary>
private static async void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
{
    Console.BackgroundColor = ConsoleColor.Red;
    Console.ForegroundColor = ConsoleColor.White;
    switch (e.Reason)
    {
        case SessionSwitchReason.SessionLock:
            Console.WriteLine("SessionLock");
            var message = new ValueSet();
            message.Add("session_lock", true);
            await connection.SendMessageAsync(message);
            break;
        case SessionSwitchReason.SessionUnlock:
            Console.WriteLine("SessionUnlock");
            break;
    }
    Console.BackgroundColor = ConsoleColor.Black;
}

/// <summary>
/// Awaits OpenAsync, logs a coloured line for each known status, and returns the status unchanged.
/// Statuses without a case here are not logged.
/// </summary>
private static async Task<AppServiceConnectionStatus> ConnectToApp()
{
    AppServiceConnectionStatus status = await connection.OpenAsync();

    switch (status) {
        case AppServiceConnectionStatus.Success: {
            Console.ForegroundColor=ConsoleColor.Green;
            Console.WriteLine("Connection established - waiting for requests");
            Console.WriteLine();   

            break;
        }
        case AppServiceConnectionStatus.AppNotInstalled: {
            Console.ForegroundColor=ConsoleColor.Red;
            Console.WriteLine("The app AppServicesProvider is not installed.");
            break;
        }
        case AppServiceConnectionStatus.AppUnavailable : {
            Console.ForegroundColor=ConsoleColor.Red;
            Console.WriteLine("The app AppServicesProvider is not available.");
            break;
        }
        case AppServiceConnectionStatus.AppServiceUnavailable: {
            Console.ForegroundColor=ConsoleColor.Red;
            Console.WriteLine($"The app AppServicesProvider is installed but it does not provide the app service {connection.AppServiceName}.");
            break;
        }
        case AppServiceConnectionStatus.Unknown: {
            Console.ForegroundColor=ConsoleColor.Red;
            Console.WriteLine($"An unkown error occurred while we were trying to open an AppServiceConnection.");
            break;
        }
    }   

    return status;
}

 /// <summary>
 /// Pushes a snapshot on every tick. zoom_active is true when at least one process with the fixed
 /// name is running, and audio_info is the result of AudioSwitch.getInfo serialized to JSON.
 /// </summary>
 private static async void UpdateZoomInfo()
     {
         var message = new ValueSet();
         bool ZoomActive = Process.GetProcessesByName("Zoom").Length > 0;
 
         message.Add("zoom_active", ZoomActive);
         var info = AudioSwitch.getInfo();
         string json = Newtonsoft.Json.JsonConvert.SerializeObject(info);
         message.Add("audio_info", json);
 
         await connection.SendMessageAsync(message);

     }

    /// <summary>
    /// Reports free bytes on C:\ and the name of a removable drive, skipping drives that are not
    /// ready. With C:\ plus removable E:\ and F:\ all ready, drive_space is C:'s free space and
    /// drive_for_copy is "F:\", because the last removable drive seen wins. With no ready C:\ the
    /// size stays 0, and with no removable drive the name stays empty.
    /// </summary>
    private static async void DiskSpaceInfo()
    {
        long drive_space = 0;
        string removable = string.Empty;

        foreach (DriveInfo drive in DriveInfo.GetDrives()) {
            if (drive.IsReady == false)
                continue;
            if (drive.Name == @"C:\")
            {
                drive_space=drive.AvailableFreeSpace;
            }
            if (drive.DriveType == DriveType.Removable)
            {
                removable = drive.Name;
            }
        }


        var message = new ValueSet();

        message.Add("drive_space", drive_space);
        message.Add("drive_for_copy", removable);
       
        await connection.SendMessageAsync(message);
    }

    /// <summary>
    /// Closing the service is the exit path for this process, so everything in memory, including
    /// watchers and launched-process tracking, ends here.
    /// </summary>
    private static async void Connection_ServiceClosed(AppServiceConnection sender, AppServiceClosedEventArgs args) 
    {
        Process.GetCurrentProcess().Kill();
    }

    /// <summary>
    /// A single request may carry several keys. Each key/value pair is dispatched on its own, and
    /// keys with no case are only logged. Only watch_instrument, check_paths and record_screen send
    /// a response.
    /// </summary>
    private static async void Connection_RequestReceived(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args) {    
        
        foreach (var pairs in args.Request.Message)
        {
            string action = pairs.Key;
            var val = pairs.Value;

            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine(string.Format("Received message '{0}' with value '{1}'", action, val));

            switch (action)
            {
                case "appointment_path":
                    // Stores the value only if it is a string; any other type leaves
                    // appointmentPath null.
                    appointmentPath = val as string;
                    break;

                case "watch_local": {                    
                    // Two watchers are created on the same folder, one per filter. Each gets its
                    // own holder, so a change is reported under whichever instrument label that
                    // watcher carries.
                    WatchFiles(val as string, "screenrecord*.mpg", "recorder");
                    WatchFiles(val as string, "patient_form*.png", "form");
                    break;
                }
                case "watch_stethoscope":
                {
                    			        WatchFiles(val as string, "stethoscope*.mp3", "stethoscope");
                    WatchFiles(val as string, "stethoscope*.wma", "stethoscope");
                    WatchFiles(val as string, "stethoscope*.wav", "stethoscope");
                    
                break;
                }
                case "watch_ultrasound":
                {   
                    // Expects two comma-separated folders. For "D:\audio,D:\video", audio files
                    // are watched in D:\audio and .mp4 files in D:\video. A value with fewer than
                    // two parts throws at paths[1].
                    string[] paths = (val as string).Split(',');
                    WatchFiles(paths[0], "*.mp3", "ultrasound");
                    WatchFiles(paths[0], "*.wav", "ultrasound");
                    WatchFiles(paths[1], "*.mp4", "ultrasound");
                    break;
                }
                
                case "watch_instrument":
                {   
                    // The JSON string is deserialized into WatchInstructions, and the success flag
                    // from WatchInstrument is sent back as the response.
                    var result = WatchInstrument(JsonConvert.DeserializeObject<WatchInstructions>(val as string));
                    sendResult(args.Request, result);
                    break;
                }

                 case "switch_default_device":                    
                   AudioSwitch.SetDefaultEndpoint(val as string, ERole.eMultimedia);
                break;

                case "stop_watch_files":                                        
                    StopWatchFiles();                    
                break;

                case "start_process":       
                try
                {             
                // The value has the form exe#name or exe#argument#name. For
                // "C:\t\tool.exe#C:\data#tool", tool.exe starts with the argument "C:\data" in
                // quotes and is tracked as "tool". For "C:\t\tool.exe#tool", it starts with no
                // argument. A value without '#' throws and is logged by the outer catch.
                var paths = val.ToString().Split('#');
                string processName = paths.Length>2 ? paths[2] : paths[1];

                // Only one launched program is kept alive. The previous one is killed and given up
                // to 2000 ms to exit, and a failure such as it having already exited is logged
                // without stopping the new launch.
                if (LastStartedProcessId>0)
                 {
                     try
                     {
                     Console.WriteLine("Last instrument: {0}", LastStartedProcess);
                     Process toKill= Process.GetProcessById(LastStartedProcessId);                     
                     Console.WriteLine("Kill Process: pid: {0} name: {1}", toKill.Id, toKill.ProcessName);                    
                     toKill.Kill();  
                     toKill.WaitForExit(2000);
                     Console.WriteLine("Process exited", toKill.HasExited);
                     }
                     catch(Exception e)
                     {
                    Console.WriteLine(string.Format("Fail kill process {0}", e));
                     }
                 }

                // The name is recorded before Process.Start, so it is already set when the launch
                // itself throws.
                LastStartedProcess = processName;
                Process started;
                if (paths.Length > 2)
                {
                    Console.WriteLine("Start process: "+processName+" "+paths[0] +"  "+paths[1]);
                   var startInfo = new ProcessStartInfo(paths[0]);
                   startInfo.Arguments = "\"" + paths[1] + "\"";
                   started= System.Diagnostics.Process.Start(startInfo);
                }else{
                    Console.WriteLine("Start process:  "+processName+" "+paths[0]);
                   started= System.Diagnostics.Process.Start(paths[0]);
                }

                // EnableRaisingEvents must be true, or Exited never fires and the folder cleanup
                // below never runs.
                started.EnableRaisingEvents = true;
                LastStartedProcessId=started.Id;
                Console.WriteLine(string.Format("Process started: {0}", LastStartedProcessId));
                started.Exited += (object s, EventArgs e) =>
                {    
                     // The name and id check means an older process exiting after being replaced
                     // does not clear the newer one's tracking or its folders.
                     if (processName.Equals(LastStartedProcess) && started.Id == LastStartedProcessId)
                     {                      
                        LastStartedProcessId = 0;
                        LastStartedProcess =null;
                        foreach(InstrumentHolder record in instrumentHolders)
                        {
                        if (record.instrument.Equals( processName))
                        {
                            string folderForClear = record.getWatcherFolder();
                            // If a holder is still processing, its folder is cleared only after a
                            // 10000 ms delay through ExecutionPlan.Delay, so files in use are not
                            // deleted at once. Otherwise the folder is cleared immediately.
                            if (record.processingStarted)
                            {
                                Console.ForegroundColor=ConsoleColor.Red;
                            Console.WriteLine("Processing in progress: "+record.instrument+". Delay 10 sec for clear folder  " +folderForClear);
                                ExecutionPlan.Delay(10000, () => 
                                {
                                    Console.ForegroundColor=ConsoleColor.Red;
                                    Console.WriteLine("Delayed clear for: "+record.instrument+ ". Folder:  " +folderForClear);
                                    ClearDirectory(folderForClear);
                                });
                                
                                
                            }else{
                            ClearDirectory(folderForClear);
                            }
                        }
                        }
                     }
                    
                    Console.WriteLine("Process stopped  "+ processName);
                };
                }catch(Exception e)
                {
                    Console.WriteLine(string.Format("Fail start process {0}", e));
                }
                break;

                case "appointment":
                // Only logged; the id is not stored anywhere.
                string id = val.ToString();
                Console.WriteLine("Set Appointment Id '" + id + "'");
                break;

                case "check_paths":
                {
                    // Validates each instrument's paths in place. A null or empty exePath counts
                    // as valid only for a stethoscope, and a null or empty dataPath only for a
                    // stethoscope or pulse oximeter. In every other case the flag keeps the value
                    // it was deserialized with.
                    var checkData = JsonConvert.DeserializeObject<List<CheckInstrumentInstructions>>(val as string);
                    bool success=true;

                    Console.ForegroundColor=ConsoleColor.DarkBlue;
                    Console.WriteLine("--------------------------------");
                    foreach(CheckInstrumentInstructions which in checkData)
                    {
                        if (which.exePath?.Equals(String.Empty)==false)
                        {                           
                            which.exePathValid = SharedExtensions.FilePathExists(which.exePath);
                        }else if (which.deviceType == ValdevanDeviceTypes.stethoscope)
                        {
                            which.exePathValid = true;
                        }
                        if (which.dataPath?.Equals(String.Empty)==false)
                        {
                            which.dataPathValid = SharedExtensions.PathExists(which.dataPath);
                        }else if (which.deviceType == ValdevanDeviceTypes.pulse_oximeter || which.deviceType == ValdevanDeviceTypes.stethoscope)
                        {
                            which.dataPathValid=true;
                        }
                        Console.WriteLine(string.Format( "ChackPathsResultData: {0}", which));
                        // One invalid entry makes the overall success false, but every entry is
                        // still checked so the returned list carries all flags.
                        if (which.dataPathValid==false || which.exePathValid == false)
                        {
                            success = false;
                        }
                    }
                    // The reply contains both the overall success flag and the whole list,
                    // including the flags set above, serialized back to JSON.
                    string json = JsonConvert.SerializeObject(checkData);
                 var data = new ValueSet();
                data.Add("success", success);
                data.Add("data", json);
                Console.WriteLine(string.Format("ChackPathsResult: {0}", success));
                Console.WriteLine("--------------------------------");

                    Console.ForegroundColor = ConsoleColor.White; 
                  IAsyncOperation < AppServiceResponseStatus > ps=  args.Request.SendResponseAsync(data);        
                  ps.Completed += new AsyncOperationCompletedHandler<AppServiceResponseStatus> ((IAsyncOperation<AppServiceResponseStatus> a, AsyncStatus c) =>  
                    {
                        return;
                    });

                    break;

                }
                case "record_screen":
                try
                {
                    // The response is true once StartRecorder returns, and false if anything
                    // throws; the exception is only logged.
                    var recordingPath = val as string;
                    Analytics.TrackEvent("Start record: "+recordingPath);
                    ImageUtils.StartRecorder(recordingPath);

                    sendResult(args.Request,true);

                }catch(Exception e)
                {
                    Console.ForegroundColor=ConsoleColor.Red;
                    Console.WriteLine(string.Format("Start record error: {0}", e));                    
                    sendResult(args.Request,false);
                }
                break;

                case "stop_record_screen":
                ImageUtils.StopRecorder(); 
                break;

                case "screenshot":
                {
                    string saveTo = val as string;
                    // While a launched program is tracked, its name is inserted before the
                    // extension. "C:\a\shot.png" with "tool" becomes "C:\a\shot.tool.png", because
                    // ChangeExtension adds the missing dot.
                    if (LastStartedProcess!=null)
                    {
                        saveTo = Path.ChangeExtension(saveTo,LastStartedProcess+Path.GetExtension(saveTo));
                    }
                ImageUtils.SaveScreenshot(saveTo);                
                // Screenshots follow the same path as watched files and are reported under the
                // recorder label.
                await ProcessAndNotifyMainApp("recorder", saveTo);                
                }

                break;


            }
    }
    }

    /// <summary>
    /// Replies to the request with only a success flag. The completion handler does nothing, so the
    /// delivery status is never checked.
    /// </summary>
    private static void sendResult(AppServiceRequest request, bool success)
    {
        var res = new ValueSet();
        res.Add("success", success);
        IAsyncOperation < AppServiceResponseStatus > ps=  request.SendResponseAsync(res);        
                  ps.Completed += new AsyncOperationCompletedHandler<AppServiceResponseStatus> ((IAsyncOperation<AppServiceResponseStatus> a, AsyncStatus c) =>  
                    {
                        return;
                    });
    }
    
    private static void createPdf(String imagePath, String pdfPath)
    {
        // Converts the PNG at imagePath to a PDF at pdfPath through PdfHelper, passing 1024 and
        // true.
        PdfHelper.Instance.SaveImageAsPdf(imagePath, pdfPath, 1024, true);
    }

    /// <summary>
    /// Registers a watcher holder for one instrument and reports whether creating it succeeded. A
    /// null path returns false before anything is created. A constructor exception is logged, sent
    /// to crash reporting, and also returns false.
    /// </summary>
    private static bool WatchInstrument(WatchInstructions payload)
    {
          if (payload.path?.Equals(null) ?? true)            
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(String.Format("Incorrect watch path for '{0}'", payload.instrument));
                return false;
            }
          Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine(String.Format("Watch path '{0}'", payload.path));
            try{
                // InstrumentHolder gets the shared connection and the current appointmentPath
                // value, so the order of earlier requests decides which folder it receives.
                instrumentHolders.Add(new InstrumentHolder(payload, connection, appointmentPath));
                return true;
            }catch(Exception e)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(String.Format("Start watcher error: '{0}' ", payload.path));
                    Console.WriteLine(String.Format("Error: {0}' ", e));
                Crashes.TrackError(e);
                return false;
            }
        
    }

     /// <summary>
     /// Watches one folder for files matching one filter and records the holder under the given
     /// instrument label. A null or empty path is rejected up front. A folder that does not exist
     /// makes the Path setter throw, which is caught and logged as "not exists".
     /// </summary>
     private static void WatchFiles(string path, string filter, string instrument)
    {
        

            if (path?.Equals(String.Empty) ?? true) 
            {
                Console.ForegroundColor=ConsoleColor.Red;
                Console.WriteLine(String.Format("Incorrect watch path for '{0}'",instrument));                
                return;
            }
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine(String.Format("Watch path '{0}' for '{1}'", path, filter));
            try
            {
            var watcher = new FileSystemWatcher();            
            watcher.Path = path;
            // Name and last-write changes are selected, but only the Changed event is subscribed,
            // so creates and renames reported as separate events are not handled.
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite;
            watcher.Filter = filter;
            watcher.EnableRaisingEvents= true;

            // Changed events are passed through Distinct on the event args objects and then
            // Throttle with 50 ms. Only the last event of a burst, once 50 ms pass with no new
            // event, reaches OnRxFileChanged.
            var disposer = Observable
        .FromEventPattern<FileSystemEventArgs>(watcher, nameof(FileSystemWatcher.Changed))
        .Distinct(e => e.EventArgs)
        .Throttle(TimeSpan.FromMilliseconds(50))
        .Subscribe(e => OnRxFileChanged(e));

          // The holder keeps both the watcher and the Rx subscription so StopWatchFiles can
          // dispose the pair together.
          var holder=  new WatcherHolder(watcher, instrument, disposer);
          appointmentWatchers.Add(holder);
            }catch (Exception)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(String.Format("Watch path '{0}' for '{1}' not exists", path, filter));
            }
    }

    /// <summary>
    /// Disposes every watcher together with its Rx subscription, then every instrument holder, and
    /// clears both lists so the next watch request starts empty. The null check skips holders whose
    /// watcher was already released.
    /// </summary>
    private static void StopWatchFiles()
    {
        foreach(WatcherHolder watcher in appointmentWatchers)
        {
            if (watcher.watcher!=null)
            {
                watcher.watcher.Dispose();
                watcher.disposer.Dispose();
                watcher.watcher=null;
            }
            
        }
        appointmentWatchers.Clear();

        foreach(InstrumentHolder instrument in instrumentHolders)
        {
            instrument.Dispose();
        }
        instrumentHolders.Clear();
    }

    /// <summary>
    /// Matches the sending watcher against the holders to find its instrument label. It waits 500
    /// ms per match, then processes the file. The lambda is async and not awaited, so this method
    /// returns before processing finishes.
    /// </summary>
    private static void OnRxFileChanged(EventPattern<FileSystemEventArgs> e)
        {
            Console.ForegroundColor = ConsoleColor.Magenta;
            Console.WriteLine(String.Format("onRX File: {0} {1}", e.EventArgs.FullPath, e.EventArgs.ChangeType));
            FileSystemWatcher watcher = e.Sender as FileSystemWatcher;
            string path = e.EventArgs.FullPath;
var affectedInstruments = appointmentWatchers.Where(holder => watcher == holder.watcher).ToList();
            affectedInstruments.ForEach( async (holder) => {
                await Task.Delay(500);

                await ProcessAndNotifyMainApp(holder.instrument, path);

            });
    }

    /// <summary>
    /// Builds one message per file. A file that is not local is moved into the appointment folder
    /// and reopened there. A non-form image gets a thumbnail. A form image gets a thumbnail plus a
    /// PDF, which replaces the image as process_file. Any failure along the way is tracked and
    /// logged, and nothing is sent.
    /// </summary>
    private static async Task ProcessAndNotifyMainApp(string instrument, string path)
    {
        try
        {
                var message = new ValueSet();
                message.Add("instrument", instrument);
                StorageFile whichFile =await StorageFile.GetFileFromPathAsync(path);
                StorageFolder appointmentFolder = await StorageFolder.GetFolderFromPathAsync(appointmentPath);
                Analytics.TrackEvent($"ProcessAndNotifyMainApp, instrument: {instrument}, path: {path}");        
              
                    if (whichFile.IsLocalFile())
                    {
                        Console.WriteLine("LOCAL PROCESS");
                    }
                    else
                    {
                        Console.WriteLine("EXT PROCESS");
                        await whichFile.MoveAsync(appointmentFolder);
                        whichFile = await appointmentFolder.GetFileAsync(whichFile.Name);
                    }
                  
                if (whichFile.IsImage() && !whichFile.IsFormImage())
                {
                    StorageFile imageThumb = await ImageUtils.CreateThumbnail(whichFile);
                    message.Add("process_file_thumb", imageThumb.Path);
                }
                if (whichFile.IsFormImage())
                {        
                    StorageFile thumbFile  = await ImageUtils.CreateThumbnail(whichFile);
                    // The PDF path comes from replacing ".png", so "C:\appt\form1.png" produces
                    // "C:\appt\form1.pdf" next to the image.
                    string pdfPath =  whichFile.Path.Replace(".png", ".pdf");
                    createPdf(whichFile.Path, pdfPath);

                    StorageFile file = await StorageFile.GetFileFromPathAsync(pdfPath);
                    message.Add("process_file", file.Path);
                    message.Add("process_file_thumb", thumbFile.Path);
                }else
                {
                    Console.WriteLine("process_file "+whichFile.Path);                    
                    message.Add("process_file", whichFile.Path);
                }
                   
                
                await connection.SendMessageAsync(message);

        }catch(Exception e)
        {
            Analytics.TrackEvent($"Error on ProcessAndNotifyMainApp: {e.Message}, instrument: {instrument}, path: {path}");                    
            Crashes.TrackError(e);
               Console.ForegroundColor = ConsoleColor.Red;                
                    Console.WriteLine(String.Format("Process file error: {0}, {1}, {2}", e, instrument, path)); 
        }
    }

       /// <summary>
       /// Deletes the top-level files of a folder, keeping DEBUG_LOG.txt and leaving subfolders
       /// alone. A missing folder returns false. The first file that cannot be deleted stops the
       /// loop and returns false, leaving the remaining files in place.
       /// </summary>
       private static bool ClearDirectory(string sourceDirName)
       {
        DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                return false;
            }
            Console.WriteLine("ClearDirectory: "+sourceDirName);
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                try{
                if (file.Name!="DEBUG_LOG.txt") {
                  // Blocks on the async delete so files are removed one at a time and a failure
                  // surfaces inside this loop.
                  DeleteFile(file.FullName).GetAwaiter().GetResult();
                  Console.ForegroundColor=ConsoleColor.DarkBlue;
                Console.WriteLine("Deleted file: "+file.FullName);
                }
                }catch (Exception e)
                {
                    Analytics.TrackEvent($"Error on delete files in directory: {e.Message}, may be file locked: {file.Name}");
                    Console.ForegroundColor=ConsoleColor.Red;
                Console.WriteLine(string.Format("Error on ClearDirectory: {0}", e));
                    return false;
                    
                }
            }

return true;
       }

        /// <summary>
        /// Deletes through the storage API with PermanentDelete, so the file does not go to the
        /// recycle bin.
        /// </summary>
        private static async Task DeleteFile(string path)
        {
        var file = await StorageFile.GetFileFromPathAsync(path);  
        await file.DeleteAsync(StorageDeleteOption.PermanentDelete);    
        Console.WriteLine("File deleted "+path);  

       }

}
}

/*
 * Watches an instrument folder for created and changed files and keeps one record per path, with
 * its sizes and its scheduled and processed flags. Events are debounced through a 600 ms
 * ExecutionPlan. When the plan fires, eligible records are marked scheduled under a lock and then
 * handed one by one to ProcessFileAndNotifyMainApp. That method checks the suffix filter and
 * copies files for which IsLocalFile() is false into the appointment folder, deleting the source.
 * It also makes thumbnails for images, converts form images to PDF, and sends a JSON
 * WatchNotification over the app service connection. Dispose detaches the watcher, both
 * subscriptions and any pending plan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.AppService;
using SharedClasses;
using Newtonsoft.Json;
using Windows.Storage;
using System.Collections.Concurrent;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using FileOrchestrator;

namespace BackgroundProcess {

    /// <summary>
    /// Each instance owns one FileSystemWatcher and two Rx subscriptions, so it must be disposed to
    /// stop receiving events.
    /// </summary>
    public class InstrumentHolder : IDisposable {
        private AppServiceConnection connection;
        public FileSystemWatcher watcher;
        public string[] filter { get; set; }
        public string instrument { get; set; }
        private string appointmentFolder { get; set; }
        private List<FileRecord> files { get; set; }
        public IDisposable createDisposer;
        public IDisposable updateDisposer;
        public bool processingStarted { get; set; }
        /// <summary>
        /// Holds the most recently scheduled plan; a new event replaces it and Dispose aborts it.
        /// </summary>
        private ExecutionPlan delayTimer;

        /// <summary>
        /// Keyed by full path, and entries are never removed, so a later Created event for the same
        /// path reuses the old record and resets its flags.
        /// </summary>
        Dictionary<string, FileProcessingRecord> records = new Dictionary<string, FileProcessingRecord>();
        /// <summary>
        /// Guards adding records and the select-and-mark-scheduled step so the event handler and
        /// the timer callback do not interleave them.
        /// </summary>
        private object processingLock = new object();

        public InstrumentHolder(WatchInstructions payload, AppServiceConnection connection, string appointmentPath) {
            this.connection = connection;
            this.instrument = payload.instrument;
            // Entries are matched against the end of the path, so "*.*" is handled as a special
            // case in ProcessFileAndNotifyMainApp.
            this.filter = payload.filter.Split('|');
            this.appointmentFolder = appointmentPath;
            // The watcher's own Filter passes every file; the narrower suffix list is only applied
            // at processing time, and LastWrite lets Changed fire while a file is still being
            // written.
            this.watcher = new FileSystemWatcher {
                Path = payload.path,
                NotifyFilter = NotifyFilters.LastWrite |
                               NotifyFilters.FileName |
                               NotifyFilters.DirectoryName,
                Filter = "*.*",
                EnableRaisingEvents = true
            };
            // Both Created and Changed feed the same handler; the returned subscriptions are kept
            // so Dispose can detach them.
            this.createDisposer = Observable.FromEventPattern<FileSystemEventArgs>(watcher, "Created").Subscribe(OnInstrumentFile);
            this.updateDisposer = Observable.FromEventPattern<FileSystemEventArgs>(watcher, "Changed").Subscribe(OnInstrumentFile);
        }

        /// <summary>
        /// Each event of an existing file aborts the pending plan and schedules a new one, so
        /// processing starts only after 600 ms pass with no such events.
        /// </summary>
        private void OnInstrumentFile(System.Reactive.EventPattern<FileSystemEventArgs> e) {

            var eventType = e.EventArgs.ChangeType;
            var eventPath = e.EventArgs.FullPath;
            var fileInfo = new FileInfo(eventPath);

            //skip log file which produced debug logger
            if (eventPath.Equals(@"C:\obmevan\cam\DEBUG_LOG.txt")) {
                Console.WriteLine($"Skiped file: {eventPath}");
                return;
            }

            Console.ForegroundColor = eventType == WatcherChangeTypes.Created ? ConsoleColor.Green : ConsoleColor.Yellow;
            Console.WriteLine($"Instrument event: {eventType} Path: {eventPath}");

            long fileSize = 0;

            // A path that is gone by the time the event is handled gets no record update and does
            // not restart the timer.
            if (fileInfo.Exists) {
                fileSize = fileInfo.Length;
                Console.WriteLine($"FileSize: {fileSize}");


                // Created reuses the path's record or adds one with the current length as
                // createdSize; a reused record keeps its old createdSize. Either way both flags
                // are cleared so the next timer run can pick the path up again.
                if (eventType == WatcherChangeTypes.Created) {
                    FileProcessingRecord record;
                    if (records.ContainsKey(eventPath)) {
                        record = records[eventPath];
                        //file with old record not processed. 
                        if (record.processed == false) {
                            trackInfo($"CREATED: Attempt to process file with old unprocessed record (NOT ERROR create-delete-create before process). Path={eventPath}");
                        }
                    }
                    else {
                        record = new FileProcessingRecord { createdSize = fileSize };
                        lock (processingLock) {
                            records.Add(eventPath, record);
                        }
                    }
                    record.processed = false;
                    record.scheduled = false;
                }

                // Changed only updates updatedSize and leaves the flags alone, so a change after
                // processing is reported but the file is not processed again.
                if (eventType == WatcherChangeTypes.Changed) {
                    if (records.ContainsKey(eventPath)) {
                        var record = records[eventPath];
                        //attempt to process already processed file
                        if (record.processed && record.updatedSize != fileSize) {
                            trackError($"CHANGED: Attempt to process already processed file and last changed file. Path={eventPath}");
                        }
                        record.updatedSize = fileSize;
                    } else {
                        trackError($"CHANGED: Attempt to process file without created record. Path={eventPath}");
                    }
                }

                // Example: Created at 0 ms and Changed at 400 ms abort and reschedule, so a single
                // run starts about 1000 ms after the first event.
                var previousPlan = delayTimer;
                if (previousPlan != null) { previousPlan.Abort(); }

                //Attend async with plan:
                this.delayTimer = ExecutionPlan.Delay(600, async () => {
                    try {
                        processingStarted = true;
                        Console.ForegroundColor = ConsoleColor.Blue;
                        Console.WriteLine($"Queue completed. Start processing files");
                        var unscheduledQuery = new List<KeyValuePair<string, FileProcessingRecord>>();
                        lock (processingLock) {
                            // A record is eligible when it is neither scheduled nor processed and
                            // has a nonzero createdSize or updatedSize; a file first seen at 0
                            // bytes waits until a Changed event records a size.
                            unscheduledQuery = records.Where(r => r.Value.scheduled == false && r.Value.processed == false && (r.Value.createdSize > 0 || r.Value.updatedSize > 0)).ToList();
                            // Marking entries scheduled inside the lock keeps a later run from
                            // taking them while this run is still awaiting earlier files.
                            foreach (var q in unscheduledQuery) { q.Value.scheduled = true; }
                        }
                        //Can't use ForEach with async methods: https://stackoverflow.com/questions/11564506/nullreferenceexception-on-generic-action-thats-not-null
                        foreach (var e in unscheduledQuery) {
                            var path = e.Key;
                            var data = e.Value;
                            //send to processing
                            if (await ProcessFileAndNotifyMainApp(path)) {
                                data.processed = true;
                            } else {
                                trackError($"Failed process file from SLICED LIST. Path={path}");
                            }
                        }
                        // Reached only if the loop finishes; after an exception processingStarted
                        // stays true.
                        processingStarted = false;
                    }
                    catch (Exception ex) {
                        trackError($"ProcessFile ExecutionPlan {ex.Message}");
                        Console.WriteLine($"ProcessFile ExecutionPlan {ex}");
                    }

                });

            } else {
                trackError($"FileSize: FILE NOT EXIST. Path={eventPath}");
                Console.WriteLine($"FileSize: FILE NOT EXIST (deleted)");
            }
        }

        /// <summary>
        /// Returns true without sending anything when the file is missing or matches no filter
        /// entry, so such records end up marked processed. Otherwise it always sends a notification
        /// and returns data.success.
        /// </summary>
        public async Task<bool> ProcessFileAndNotifyMainApp(string path) {
            var allowToProcess = false;
            if (File.Exists(path)) {
                // A path passes if it ends with any entry, for example ".png" matching "scan.png",
                // or if any entry is "*.*"; EndsWith here is case-sensitive.
                filter.ToList().ForEach(el => {
                    if (path.EndsWith(el) || el.Equals("*.*")) {
                        allowToProcess = true;
                    }
                });
            }

            if (allowToProcess) {
                // Collects the outcome flags of each step; it is sent even if a step throws, in
                // which case success stays false.
                FileRecord data = new FileRecord { sourcePath = path };

                try {
                    StorageFile file = await StorageFile.GetFileFromPathAsync(path);
                    data.needCopyFromSource = file.IsLocalFile() == false;

                    // Image and form-image checks are taken from the source file before any copy.
                    bool isImageSource = file.IsImage();
                    bool isFormImage = file.IsFormImage();

                    if (data.needCopyFromSource) {

                        var appointmentStorage = await StorageFolder.GetFolderFromPathAsync(appointmentFolder);
                        DateTime currentTime = DateTime.Now;
                        // At 14:05:09.123 with instrument "cam", the stamp is "140509.123" and the
                        // copy of "scan.png" is named "cam_140509.123_scan.png".
                        string timeStamp = currentTime.ToString("HHmmss.fff");
                        var sourceFileName = file.Name;
                        var newFileName = instrument + "_" + timeStamp + "_" + file.Name;

                        // A same-named file in the appointment folder is overwritten, and file now
                        // refers to the copy, so later steps work on it.
                        file = await file.CopyAsync(appointmentStorage, newFileName, NameCollisionOption.ReplaceExisting);

                        data.copySuccess = true;
                        Console.ForegroundColor = ConsoleColor.Green;
                        Console.WriteLine("Copy file: " + sourceFileName + " as new file: " + newFileName);

                        // A failed delete is reported but does not fail processing; copySuccess
                        // stays true.
                        try {
                            Console.ForegroundColor = ConsoleColor.Gray;
                            Console.WriteLine("Delete original file: " + data.sourcePath);
                            await (await StorageFile.GetFileFromPathAsync(data.sourcePath)).DeleteAsync(StorageDeleteOption.PermanentDelete);
                            data.deleteAfterCopySuccess = true;
                        } catch (Exception ex) {
                            trackError($@"Error on delete source file {data.sourcePath}, exception={ex}");
                        }
                    }

                    // This is the copy's path when a copy was made, else the source path; the PDF
                    // step may overwrite it.
                    data.filePath = file.Path;

                    if (isImageSource) {
                        StorageFile thumb = await ImageUtils.CreateThumbnail(file);
                        data.thumbnailSuccess = true;
                        data.thumbnail = thumb.Path;
                        Console.ForegroundColor = ConsoleColor.Green;
                        Console.WriteLine("Created thumbnail: $" + thumb.Path);
                    }

                    //convert png into pdf
                    if (isFormImage) {
                        // For example, C:\a\form.png becomes C:\a\form.pdf. The call writes a
                        // 1024-point-wide page and deletes the PNG, so prePdfPath records a path
                        // that no longer exists.
                        var pdfFileName = file.Path.Replace(".png", ".pdf");
                        PdfHelper.Instance.SaveImageAsPdf(file.Path, pdfFileName, 1024, true);
                        data.prePdfPath = file.Path;
                        file = await StorageFile.GetFileFromPathAsync(pdfFileName);
                        data.filePath = file.Path;
                        data.pdfSuccess = true;
                        Console.ForegroundColor = ConsoleColor.Green;
                        Console.WriteLine("Created PDF: $" + data.filePath);
                    }

                    data.success = true;
                }
                catch (Exception ex) {
                    // Flags set before the failure stay in data and still reach the main app in
                    // the notification below.
                    Analytics.TrackEvent($"Error on ProcessAndNotifyMainApp: {ex.Message}, instrument: {instrument}, path: {path}");
                    Crashes.TrackError(ex);
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine($"Process file error: {ex}, {instrument}, {path}");
                }

                // The key "process_instrument_file" carries the serialized WatchNotification; the
                // reply from SendMessageAsync is not inspected.
                var valueSet = new Windows.Foundation.Collections.ValueSet();
                var messageForCaller = JsonConvert.SerializeObject(new WatchNotification(instrument, data));
                valueSet.Add("process_instrument_file", messageForCaller);
                await connection.SendMessageAsync(valueSet);

                return data.success;
            } else {
                return true;
            }
        }

        public string getWatcherFolder() { return watcher.Path; }

        /// <summary>
        /// Writes the message in red and reports it to crash tracking as an exception.
        /// </summary>
        void trackError(string message) {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(message);
            Crashes.TrackError(new Exception(message));
        }

        /// <summary>
        /// Uses the same crash-tracking path as trackError; only the console colour differs.
        /// </summary>
        void trackInfo(string message) {
            Console.ForegroundColor = ConsoleColor.DarkRed;
            Console.WriteLine(message);
            Crashes.TrackError(new Exception(message));
        }

        public void Dispose() {
            // Events are switched off before the subscriptions are disposed; a pending plan is
            // aborted.
            watcher.EnableRaisingEvents = false;
            createDisposer.Dispose();
            updateDisposer.Dispose();
            delayTimer?.Abort();
            watcher.Dispose();
            watcher = null;
        }
    }
}

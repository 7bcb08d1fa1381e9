/*
 * Holds the per-path size and processing flags for one watched file.
 */
namespace BackgroundProcess { 
    public class FileProcessingRecord {
        public long createdSize;
        public long updatedSize;
        public bool scheduled;
        public bool processed;
    }
}

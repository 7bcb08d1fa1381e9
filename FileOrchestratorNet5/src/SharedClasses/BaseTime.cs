namespace SharedClasses
{
    public class BaseTime
    {
        public string _type { get; set; }
        public int year { get; set; }
        public int month { get; set; }
        public int day { get; set; }
        public int hour { get; set; }
        public int minute { get; set; }
        public int second { get; set; }
        public int microsecond { get; set; }
        public int utcoffset { get; set; }
    }
}

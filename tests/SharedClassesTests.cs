/*
 * Exercises the SharedClasses string and DateTime extension helpers and SharpAvi's frame-rate
 * split in-process, without starting any program under Mono, by asserting each helper's output for
 * chosen inputs.
 */
using System;
using SharedClasses;
using SharpAvi;
using Xunit;

public class SharedClassesTests
{
    [Fact]
    public void FileKindRules()
    {
        // Per these assertions, the "log_" name counts as a log image but not as an image, and
        // only .png qualifies as a log image.
        Assert.False("log_camera.png".IsImage());
        Assert.True("log_camera.png".IsLogImage());
        Assert.False("log_camera.jpg".IsLogImage());
        Assert.True("Photo.JPEG".IsImage());
        Assert.False("photo.bmp".IsImage());
        Assert.True("patient_form_1.png".IsForm());
        Assert.False("old_patient_form_1.png".IsForm());
        Assert.False("patient_form_1.jpg".IsForm());
        Assert.True("old_patient_form_1.pdf".IsFormPdf());
        Assert.False("patient_form.pdf".IsFormPdf());
        Assert.True("Heart.WAV".IsAudio());
        Assert.False("heart.ogg".IsAudio());
        Assert.True("scan.MP4".IsVideo());
        Assert.False("scan.mov".IsVideo());
        // A null name must give false for every kind rather than throw.
        string none = null;
        Assert.False(none.IsImage() || none.IsLogImage() || none.IsForm() || none.IsFormPdf() || none.IsAudio() || none.IsVideo());
    }

    [Fact]
    public void PhoneTextAndDateHelpers()
    {
        // The padded number and the already prefixed one must both come out as the same "+"
        // number.
        Assert.Equal("+4512345678", " 4512345678 ".PreparedPhone());
        Assert.Equal("+4512345678", "+4512345678".PreparedPhone());
        Assert.Equal("Otoscope", "otoscope".FirstCharToUpper());
        Assert.Throws<ArgumentNullException>(() => ((string)null).FirstCharToUpper());
        Assert.Throws<ArgumentException>(() => "".FirstCharToUpper());

        // The expected UTC fields are taken from moment.ToUniversalTime(), so the check holds in
        // any machine time zone.
        var moment = new DateTime(2024, 3, 10, 14, 5, 9, 123, DateTimeKind.Local);
        Assert.Equal(new DateTime(2024, 3, 10, 23, 59, 59, 999), moment.EndOfDay());
        Assert.Equal(new DateTime(2024, 3, 10), moment.StartOfDay());
        Assert.Equal(new DateTime(2024, 3, 10, 14, 0, 0), moment.StartOfHour());

        var time = moment.ToBaseTime();
        var utc = moment.ToUniversalTime();
        // Microsecond and offset must be 0 although moment carries 123 ms.
        Assert.Equal(("datetime", utc.Year, utc.Month, utc.Day, utc.Hour, utc.Minute, utc.Second, 0, 0),
            (time._type, time.year, time.month, time.day, time.hour, time.minute, time.second, time.microsecond, time.utcoffset));

        // The range 90 to 91 allows for a second ticking between reading Now and the call.
        Assert.InRange(DateTime.Now.AddSeconds(-90).ToNowInSeconds(), 90, 91);

        var birthday = DateTime.Today.AddYears(-30);
        // A birthday one day short of 30 years ago still counts as 29.
        Assert.Equal(30, birthday.AsAge());
        Assert.Equal(29, birthday.AddDays(1).AsAge());
    }

    [Fact]
    public void SplitFrameRate_GivesTheAviRateAndScale()
    {
        (uint, uint) Split(decimal frameRate)
        {
            AviUtils.SplitFrameRate(frameRate, out var rate, out var scale);
            return (rate, scale);
        }
        // 12.5 splits to 25/2, and 23.976023 to 2997/125, which is 23.976.
        Assert.Equal((4u, 1u), Split(4));
        Assert.Equal((25u, 2u), Split(12.5m));
        Assert.Equal((2997u, 125u), Split(23.976023m));
    }
}

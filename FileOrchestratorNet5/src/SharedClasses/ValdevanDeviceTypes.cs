namespace SharedClasses
{
    public enum ValdevanDeviceTypes
    {
        stethoscope,
        pulse_oximeter
    }
}

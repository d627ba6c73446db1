namespace GALLANIX.DalleNix.Model.Velrora
{
    // One byte each in ChannelConfig; members in the order of ScanlistEditorViewModel's item lists.
    public enum DYNAMIC_POLARITY : byte
    {
        INPHASE,
        ANTIPHASE,
        LOW,
        HIGH
    }

    public enum STATIC_POLARITY : byte
    {
        LOW,
        HIGH
    }

    public enum TRANSFER_PIN : byte
    {
        TRF0,
        TRF1
    }

    public enum STEP_LIMIT : byte
    {
        OFF,
        ON
    }

    public enum LZV_PWM : byte
    {
        SLOW,
        INTERM,
        FAST
    }
}

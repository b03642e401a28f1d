namespace Simulator
{
    //Whether the deploy tools run silently or show their own windows
    public enum Mode
    {
        SILENT,
        NORMAL
    }
}

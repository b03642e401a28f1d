namespace Simulator
{
    //Whether RunCmd waits for the started process to exit
    public enum Block
    {
        PROCESS_BLOCK,
        PROCESS_NOT_BLOCK
    }
}

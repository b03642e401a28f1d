namespace Simulator
{
    //The width and height of the emulator's front-end window
    public class FrontendSize
    {
        public int width;
        public int height;
    }
}

namespace RENBEVIAService
{
    /// <summary>
    /// The heat map worker (FPMan) that Command.StartFPMan creates on its own thread and starts
    /// again on later calls. Starting marks it running and logs it; a second start does nothing.
    /// </summary>
    internal class HeatMap
    {
        private bool running = false;

        public void Start()
        {
            if (running)
                return;
            running = true;
            new Command().WriteToLog("FPMan started", "RENBEVIAService.exe");
        }
    }
}

/*
 * Reads and sets the emulator's front-end window size through its local HTTP service, on the port
 * stored in the registry. The read keeps the answer in the shared feSize field and only reports
 * whether it worked. The write retries and then gives up silently.
 */
using System;
using Newtonsoft.Json;

namespace Simulator
{
    public partial class API
    {
        public bool DoGetFrontendSize()
        {
            String url = urlPrefix + regInfo.FrontendServerPort.ToString() + "/getfrontendsize";

            try
            {
                String responseString = client.DownloadString(url);

                // The answer is a JSON array, like getvolume's, whose first element holds the size.
                dynamic results = JsonConvert.DeserializeObject(responseString);

                // A false or missing success flag returns false before feSize is touched, so the
                // last size that was read stays.
                if (results[0].success != true)
                {
                    return false;
                }
                feSize = new FrontendSize();
                feSize.width = results[0].width;
                feSize.height = results[0].height;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void SetFrontendSize(FrontendSize size)
        {
            // An empty Version means the registry holds no install, so no request is sent at all.
            if (regInfo.Version == string.Empty)
            {
                return;
            }

            String url = urlPrefix + regInfo.FrontendServerPort.ToString() + "/setfrontendsize";
            String pairs = "width=" + size.width.ToString() + "&height=" + size.height.ToString();

            // This makes up to 20 posts with a 500 ms pause after each failure, about ten seconds,
            // while the service may still be starting. After that the size is dropped without an
            // error.
            for (int tries = 0; tries < 20 && !httpUpload(url, pairs); tries++)
            {
                System.Threading.Thread.Sleep(500);
            }
        }
    }
}

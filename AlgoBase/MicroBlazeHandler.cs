using AlgoPhy;
using System.Linq;

namespace AlgoBase
{
    public class MicroBlazeHandler
    {
        public static void LoadByteCode(IMicroBlaze microBlaze, IAlgoFpgaApi api)
        {
            //Code pulled out from Base algo for creating a micro blaze test run
            api.MBControl(MBControlE.Reset, true); //release MB  reset
            api.MBWriteMemory(microBlaze.GetByteCode(), 0, true);
            api.MBControl(MBControlE.Reset, false); //run MB
            System.Threading.Thread.Sleep(100); // 100msec = 100,000 execution cycles
        }
    }
}

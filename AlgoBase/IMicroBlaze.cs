/*
 * Supplies the byte code that MicroBlazeHandler.LoadByteCode writes into processor memory.
 */
namespace AlgoBase
{
    public interface IMicroBlaze
    {
        byte[] GetByteCode();
    }
}

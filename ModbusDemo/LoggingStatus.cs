/*
 * Plain data holder with two public string fields and no logic.
 */
namespace ModbusDemo
{
    public class LoggingStatus
    {
        public string InfoStr;
        public string TimeStr; 
    }
}

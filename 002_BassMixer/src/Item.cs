/*
 * Pairs an output device's number with its name; the device list shows the name through ToString.
 */
namespace BassMixer
{
    public class Item
    {
        public int deviceNum;
        public string deviceName;

        public Item(int num, string name)
        {
            this.deviceName = name;
            this.deviceNum = num;
        }

        public override string ToString()
        {
            return deviceName;
        }
    }
}

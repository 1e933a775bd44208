/*
 * Maps a CheckItemType value to a new instance of the matching check class and returns it as
 * CheckItemBase, so callers handle every check through the base type.
 */
using ObveRio.Model.ItemsCheckImpl;

namespace ObveRio.Model
{
    public class ItemCheckFactory
    {
        public static CheckItemBase CreateCheckItem(CheckItemType type)
        {
            CheckItemBase item = null;

            switch (type)
            {
                case CheckItemType.AntiVirus:
                    item = new CheckAntiVirus();
                    break;
                case CheckItemType.HotFix:
                    item = new CheckHotfix();
                    break;
                case CheckItemType.Firewall:
                    item = new CheckFirewall();
                    break;
                case CheckItemType.InternetConnection:
                    item = new CheckInternetConnection();
                    break;
                case CheckItemType.CheckAppInfo:
                    item = new CheckAppInfo();
                    break;
                case CheckItemType.DNS:
                    item = new CheckDNS();
                    break;
                case CheckItemType.TraceRoute:
                    item = new CheckTraceRoute();
                    break;
                // Any type without a case here leaves item null, so callers must be ready for a
                // null result.
                default:
                    break;
            }

            return item;
        }
    }
}

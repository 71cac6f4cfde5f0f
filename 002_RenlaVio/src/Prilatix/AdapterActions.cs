/*
 * Contract for saving a record and for adding or showing the supplies of a DeviceObject.
 */
namespace Prilatix
{
    public interface AdapterActions
    {
        public void Save();
        
        public void AddSupply(DeviceObject device);

        public void ShowSupplies(DeviceObject device);
    }
}

/*
 * Builds one shared registry of instrument entries: for each family, a base entry with DeviceModel
 * 0, then one entry per numbered model. DeviceTypes returns the base entries, and GetDeviceModels
 * returns the numbered entries that share a given entry's BaseDeviceType.
 */
using System.Collections.Generic;
using System.Linq;
using ComplianceInterfaces;
using PDMPRO;

namespace DeviceFactory
{
    public class Factory
    {

        static Factory _instance;

        /// <summary>
        /// Created on first read and reused after that; the private constructor makes this the only
        /// way to get the registry.
        /// </summary>
        public static Factory Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Factory();
                }
                return _instance;
            }

        }

        public List<IDevice> Devices { get; private set; }

        public List<IDevice> DeviceTypes 
        {
            get {
                // DeviceModel 0 marks the base entry of each family, so this yields one entry per
                // family.
                return Devices.Where(f => f.DeviceModel == 0).ToList();
            }
        }

        public List<IDevice> GetDeviceModels (IDevice dev)
        {
            return Devices.Where(f => f.DeviceModel != 0 && f.BaseDeviceType == dev.BaseDeviceType).ToList();
        }

        Factory()
        {
            Devices = new List<IDevice>();

            var pdm = new PDMPRO.Device { DeviceModel = 0 };
            Devices.Add(pdm);

            if (pdm.HasModels)
            {
                for (int i = 0; i < pdm.NumberOfModels; i++)
                {
                    // Models are numbered from 1, so NumberOfModels 3 adds models 1, 2 and 3 and
                    // leaves 0 for the base entry.
                    Devices.Add(new PDMPRO.Device { DeviceModel = i+1 });
                }
            }

            var sst1 = new SST1.Device { DeviceModel = 0 };
            Devices.Add(sst1);

            if (sst1.HasModels)
            {
                for (int i = 0; i < sst1.NumberOfModels; i++)
                {
                    Devices.Add(new SST1.Device { DeviceModel = i+1 });
                }
            }

            var sst4 = new SST4.Device { DeviceModel = 0 };
            Devices.Add(sst4);

            if (sst4.HasModels)
            {
                for (int i = 0; i < sst4.NumberOfModels; i++)
                {
                    Devices.Add(new SST4.Device { DeviceModel = i+1 });
                }
            }           
        }
    }
}

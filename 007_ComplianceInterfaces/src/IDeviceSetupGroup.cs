/*
 * A titled settings group that builds its editing view for a device, names its setting message
 * types and decides visibility by source and model.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace ComplianceInterfaces
{
    public interface IDeviceSetupGroup
    {
        string Title { get; set; }
        ImageSource Image { get; set; }
        ContentView CreateView(IDevice device, object container);
        List<Type> SettingMessages { get; }
        bool isVisibleForRealDeviceOnly { get; }
        bool isVisibleForFileOnly { get; }
        bool isVisibleForFactoryOnly { get; }

        bool isVisibleForModel(IDevice device);
    
    }
}

/*
 * The program's own binding of Windows' policy-config COM interface, through which set-gl-odev makes
 * an endpoint the system's default. Built on Windows only; elsewhere the stand-in in stubs/ holds
 * a class of the same name. A failing HRESULT comes back as an exception.
 */
using System;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace CoreAudioApi
{
    [ComImport, Guid("f8679f50-850a-41cf-9c72-430f290290c8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPolicyConfig
    {
        // Never called; declared so that SetDefaultEndpoint lands in its slot.
        void GetMixFormat(IntPtr deviceId, IntPtr format);
        void GetDeviceFormat(IntPtr deviceId, IntPtr useDefault, IntPtr format);
        void ResetDeviceFormat(IntPtr deviceId);
        void SetDeviceFormat(IntPtr deviceId, IntPtr endpointFormat, IntPtr mixFormat);
        void GetProcessingPeriod(IntPtr deviceId, IntPtr useDefault, IntPtr defaultPeriod, IntPtr minimumPeriod);
        void SetProcessingPeriod(IntPtr deviceId, IntPtr period);
        void GetShareMode(IntPtr deviceId, IntPtr mode);
        void SetShareMode(IntPtr deviceId, IntPtr mode);
        void GetPropertyValue(IntPtr deviceId, IntPtr key, IntPtr value);
        void SetPropertyValue(IntPtr deviceId, IntPtr key, IntPtr value);
        void SetDefaultEndpoint([MarshalAs(UnmanagedType.LPWStr)] string deviceId, Role role);
    }

    [ComImport, Guid("870af99c-171d-4f9e-af0d-e63df40c2bc9")]
    internal class CPolicyConfigClient
    {
    }

    public class PolicyConfigClient
    {
        readonly IPolicyConfig policyConfig;

        public PolicyConfigClient()
        {
            policyConfig = (IPolicyConfig)new CPolicyConfigClient();
        }

        public void SetDefaultEndpoint(string deviceId, Role role)
        {
            policyConfig.SetDefaultEndpoint(deviceId, role);
        }
    }
}

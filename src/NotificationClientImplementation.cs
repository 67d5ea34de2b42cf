/*
 * Receives audio endpoint events from the enumerator that registered it. A default-device change
 * for the multimedia role is looked up through MainClass.ResolveOutputDeviceById and, if that
 * finds a device, passed on with MainClass.SendGlOdevChanged. Every other event is only written
 * to standard error.
 */
using System;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace IxraTor
{
    internal class NotificationClientImplementation : IMMNotificationClient
    {
        void IMMNotificationClient.OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
        {
            // Only the multimedia role is passed on; the flow argument is ignored, so a default
            // change for capture or render goes through this same lookup.
            if (role != Role.Multimedia) return;
            MMDevice odev = MainClass.ResolveOutputDeviceById(defaultDeviceId);
            // On a null result the id is only logged and nothing is sent on for that change.
            if (odev != null)
            {
                Console.Error.WriteLine("OnDefaultDeviceChanged: defaultDeviceId=" + defaultDeviceId + ", name=" + odev.DeviceFriendlyName);
                MainClass.SendGlOdevChanged(odev);
            } else
            {
                Console.Error.WriteLine("OnDefaultDeviceChanged: could not resolve defaultDeviceId=" + defaultDeviceId + ".");
            }
        }

        void IMMNotificationClient.OnDeviceAdded(string pwstrDeviceId)
        {
            Console.Error.WriteLine("OnDeviceAdded: pwstrDeviceId=" + pwstrDeviceId);
        }

        void IMMNotificationClient.OnDeviceRemoved(string deviceId)
        {
            Console.Error.WriteLine("OnDeviceRemoved: deviceId=" + deviceId);
        }

        void IMMNotificationClient.OnDeviceStateChanged(string deviceId, DeviceState newState)
        {
            Console.Error.WriteLine("OnDeviceStateChanged: deviceId=" + deviceId + ", newState=" + newState.ToString());
        }

        void IMMNotificationClient.OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key)
        {
            Console.Error.WriteLine("OnPropertyValueChanged: pwstrDeviceId=" + pwstrDeviceId + ", key=" + key.ToString());
        }
    }


}

/*
 * Keeps one MMDeviceEnumerator and, when an instance is constructed, registers a
 * NotificationClientImplementation with it, so device events start arriving as soon as a Program
 * exists. The two public methods forward further register and unregister calls to that same
 * enumerator and return its result code unchanged.
 */
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace IxraTor
{
    public class Program
    {
        NotificationClientImplementation notificationClient;
        /// <summary>
        /// Used by the constructor and both wrappers, so every callback registered here goes to one
        /// enumerator.
        /// </summary>
        MMDeviceEnumerator deviceEnum = new MMDeviceEnumerator();

        public Program()
        {
            notificationClient = new NotificationClientImplementation();
            deviceEnum.RegisterEndpointNotificationCallback(notificationClient);
        }

        // Call RegisterEndpointNotificationCallback on the internal MMDeviceEnumerator.
        public int RegisterEndpointNotificationCallback(IMMNotificationClient client)
        {
            return deviceEnum.RegisterEndpointNotificationCallback(client);
        }

        // Call UnregisterEndpointNotificationCallback on the internal MMDeviceEnumerator.
        public int UnRegisterEndpointNotificationCallback(IMMNotificationClient client)
        {
            return deviceEnum.UnregisterEndpointNotificationCallback(client);
        }

    }
}

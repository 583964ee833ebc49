/*
 * Declares a Windows Runtime style COM interface, derived from IInspectable, through which a
 * process's persisted default audio endpoint can be set, read or cleared for a data flow and role.
 * Members map to native vtable slots in declaration order, so the placeholder methods keep the
 * three callable methods at their slots.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using NAudio.Telvotec.AudioIo.Interop.Enum;

namespace NAudio.Telvotec.AudioIo.Interop.Interface.Policy.Extended
{
    [Guid("2a59116d-6c4f-45e0-a74f-707e3fef9258")]
    [InterfaceType(ComInterfaceType.InterfaceIsIInspectable)]
    public interface IAudioPolicyConfigFactory
    {
        /// <summary>
        /// Each placeholder only reserves a slot; removing or reordering any of them shifts every
        /// later call onto a different native method.
        /// </summary>
        int __incomplete__add_CtxVolumeChange();
        int __incomplete__remove_CtxVolumeChanged();
        int __incomplete__add_RingerVibrateStateChanged();
        int __incomplete__remove_RingerVibrateStateChange();
        int __incomplete__SetVolumeGroupGainForId();
        int __incomplete__GetVolumeGroupGainForId();
        int __incomplete__GetActiveVolumeGroupForEndpointId();
        int __incomplete__GetVolumeGroupsForEndpoint();
        int __incomplete__GetCurrentVolumeContext();
        int __incomplete__SetVolumeGroupMuteForId();
        int __incomplete__GetVolumeGroupMuteForId();
        int __incomplete__SetRingerVibrateState();
        int __incomplete__GetRingerVibrateState();
        int __incomplete__SetPreferredChatApplication();
        int __incomplete__ResetPreferredChatApplication();
        int __incomplete__GetPreferredChatApplication();
        int __incomplete__GetCurrentChatApplications();
        int __incomplete__add_ChatContextChanged();
        int __incomplete__remove_ChatContextChanged();
        /// <summary>
        /// PreserveSig hands back the HRESULT instead of raising an exception, so callers must
        /// check it.
        /// </summary>
        [PreserveSig]
        HRESULT SetPersistedDefaultAudioEndpoint(
            [In] uint processId,
            [In] EDataFlow flow,
            [In] ERole role,
            [In] IntPtr deviceId);

        /// <summary>
        /// The HString marshalling turns the returned Windows Runtime string into a managed string.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT GetPersistedDefaultAudioEndpoint(
            [In] uint processId,
            [In] EDataFlow flow,
            [In] ERole role,
            [Out][MarshalAs(UnmanagedType.HString)] out string deviceId);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT ClearAllPersistedApplicationDefaultEndpoints();
    }
}

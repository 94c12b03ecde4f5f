/*
 * Declares the HID abstractions: a bus lists devices and opens a channel by configuration path,
 * and a channel sends and fetches feature reports and must be disposed.
 */
using System;
using System.Collections.Generic;

namespace LanviLia.Core
{
    public enum HidTextProblem
    {
        None,
        TooLong,
        NotAscii,
        HeaderBytes,
        TerminatorBytes,
        HeaderInTerminator,
        List
    }

    public interface IHidChannel : IDisposable
    {
        void SetFeature(byte[] payload);
        byte[] GetFeature();
    }

    public interface IHidBus
    {
        List<HidDeviceInfo> List();
        IHidChannel Open(string configPath);
    }
}

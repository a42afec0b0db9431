/*
 * Holds the settings for one install run as plain public fields, plus an exception type that
 * carries only a message.
 */
using System;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

internal sealed class InstallOptions
{
    public string GameRoot;
    public string GameVersion;
    public string PackageRoot;
    public bool OverrideVersionCheck;
    public bool SkipPilotReservation;
    public bool KeepHangarBay;
}

internal sealed class InstallException : Exception
{
    public InstallException(string m) : base(m) { }
}

/*
 * Holds version constants and an update manifest address formed by appending to the product page,
 * plus the Pad reading struct and a State pairing it with a packet field.
 */
using System;
using System.Web.Script.Serialization;

static class BuildInfo
{
    public const string Version = "1.2.2"; public const int ConfigVersion = 1;
    public const string ProductPage = "https://studio.example/games/FotGFlightControl/hotas/";
    public const string UpdateManifest = ProductPage + "update.json";
}

struct Pad
{
    public ushort buttons;
    public byte lt, rt;
    public short lx, ly, rx, ry;
}

struct State
{
    public uint packet;
    public Pad pad;
}

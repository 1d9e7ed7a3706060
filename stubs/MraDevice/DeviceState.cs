// Stand-in MRA controller (the real device cannot be had here): the state it keeps. The starting state is
// read from a JSON file; every reply is computed from it, and what the app sets is stored in it.
using System.Collections.Generic;

namespace MraDeviceStandIn
{
    public class DeviceState
    {
        public string Mac { get; set; }
        public string Version { get; set; }
        public string SystemName { get; set; }
        public string[] RoomNames { get; set; }
        /// <summary>Source type of inputs 1-4, as the app's MraAudioSourceType numbers them.</summary>
        public int[] SourceTypes { get; set; }
        public bool HasLighting { get; set; }
        /// <summary>0: 4 inputs and 4 rooms; 1 or 3: 4 inputs, 2 rooms; 2: no audio.</summary>
        public ushort HardwareType { get; set; }
        public ChannelState[] Channels { get; set; }
        public List<ZoneConfig> Zones { get; set; } = new List<ZoneConfig>();
        public List<CircuitConfig> Circuits { get; set; } = new List<CircuitConfig>();
        /// <summary>The circuits installed on the lighting bus, with their current levels.</summary>
        public List<BusCircuit> Bus { get; set; } = new List<BusCircuit>();
        /// <summary>Stored scenes: key "zone/scene", value the levels by circuit number.</summary>
        public Dictionary<string, Dictionary<int, int>> Scenes { get; set; } = new Dictionary<string, Dictionary<int, int>>();
        /// <summary>Current scene by zone number.</summary>
        public Dictionary<int, int> CurrentScenes { get; set; } = new Dictionary<int, int>();
        public List<Station> DabStations { get; set; } = new List<Station>();
        public List<Station> FmStations { get; set; } = new List<Station>();
        public bool RadioFm { get; set; }
        public bool FmLocal { get; set; } = true;
        public int DabIndex { get; set; }
        public int FmIndex { get; set; }
        /// <summary>Presets by number: the band (true for FM) and station index stored there.</summary>
        public Dictionary<int, Preset> Presets { get; set; } = new Dictionary<int, Preset>();
        public List<Track> DockTracks { get; set; } = new List<Track>();
        public int DockTrack { get; set; }
        public bool DockPlaying { get; set; }
        public int DockPositionMs { get; set; }
    }

    public class ChannelState
    {
        /// <summary>0-based input.</summary>
        public int Input { get; set; }
        public int InputGain { get; set; }
        /// <summary>Volume, bass, treble and balance on the app's 0-255 scale.</summary>
        public int Volume { get; set; }
        public int Bass { get; set; }
        public int Treble { get; set; }
        public int Balance { get; set; }
        public bool Muted { get; set; }
        public bool AmpOn { get; set; }
    }

    public class ZoneConfig
    {
        public string Name { get; set; }
        public uint Id { get; set; }
        public int Zone { get; set; }
        public int Area { get; set; }
    }

    public class CircuitConfig
    {
        public string Name { get; set; }
        public uint Id { get; set; }
        public int Circuit { get; set; }
        public int Zone { get; set; }
        public int Area { get; set; }
    }

    public class BusCircuit
    {
        public int Area { get; set; }
        public int Zone { get; set; }
        public int Circuit { get; set; }
        public string Name { get; set; }
        /// <summary>0-99.</summary>
        public int Level { get; set; }
    }

    public class Station
    {
        /// <summary>FM only: kHz.</summary>
        public uint Frequency { get; set; }
        public string Name { get; set; }
        public string Text { get; set; }
    }

    public class Preset
    {
        public bool Fm { get; set; }
        public int Index { get; set; }
    }

    public class Track
    {
        public string Artist { get; set; }
        public string Album { get; set; }
        public string Title { get; set; }
        public int LengthMs { get; set; }
    }
}

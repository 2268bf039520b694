// Vortice.Direct3D yerine geçen yer tutucu (bkz. SharpGen.cs).
namespace Vortice.Direct3D;

public enum DriverType { Unknown = 0 }

public enum FeatureLevel { Level_10_0 = 0xA000, Level_10_1 = 0xA100, Level_11_0 = 0xB000 }

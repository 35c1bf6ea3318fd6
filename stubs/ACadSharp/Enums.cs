// Stands in for the ACadSharp library: the file versions, DXF group codes and line weights the callers name.
namespace ACadSharp;

public enum ACadVersion
{
    Unknown = 0,
    AC1009,
    AC1012,
    AC1014,
    AC1015,
    AC1018,
    AC1021,
    AC1024,
    AC1027,
    AC1032
}

/// <summary>The extended data group codes.</summary>
public enum DxfCode
{
    ExtendedDataAsciiString = 1000,
    ExtendedDataRegAppName = 1001,
    ExtendedDataControlString = 1002,
    ExtendedDataLayerName = 1003,
    ExtendedDataBinaryChunk = 1004,
    ExtendedDataHandle = 1005,
    ExtendedDataXCoordinate = 1010,
    ExtendedDataWorldXCoordinate = 1011,
    ExtendedDataWorldXDisp = 1012,
    ExtendedDataWorldXDir = 1013,
    ExtendedDataReal = 1040,
    ExtendedDataDist = 1041,
    ExtendedDataScale = 1042,
    ExtendedDataInteger16 = 1070,
    ExtendedDataInteger32 = 1071
}

/// <summary>Line weights in hundredths of a millimetre; negative values are the special kinds.</summary>
public enum LineWeightType : short
{
    Default = -3,
    ByBlock = -2,
    ByLayer = -1,
    W0 = 0,
    W5 = 5,
    W9 = 9,
    W13 = 13,
    W15 = 15,
    W18 = 18,
    W20 = 20,
    W25 = 25,
    W30 = 30,
    W35 = 35,
    W40 = 40,
    W50 = 50,
    W53 = 53,
    W60 = 60,
    W70 = 70,
    W80 = 80,
    W90 = 90,
    W100 = 100,
    W106 = 106,
    W120 = 120,
    W140 = 140,
    W158 = 158,
    W200 = 200,
    W211 = 211
}

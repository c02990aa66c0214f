// Stand-in for RAGE Plugin Hook's enums: the members the plug-in names.
using System;

namespace Rage
{
    public enum GameControl
    {
        Phone = 27, VehicleExit = 75, VehicleHorn = 86, Context = 51, Reload = 45, MultiplayerInfo = 20,
        FrontendAccept = 201, FrontendUp = 188, FrontendDown = 187, FrontendLeft = 189, FrontendRight = 190,
        CellphoneUp = 172, CellphoneDown = 173, CellphoneLeft = 174, CellphoneRight = 175, CellphoneSelect = 176,
        CellphoneCancel = 177, CellphoneOption = 178, CellphoneExtraOption = 179, CellphoneScrollForward = 180,
        CellphoneScrollBackward = 181, ReplayStartStopRecordingSecondary = 289,
    }

    [Flags]
    public enum VehicleDrivingFlags : uint
    {
        None = 0, FollowTraffic = 1, YieldToCrossingPedestrians = 2, DriveAroundVehicles = 4, DriveAroundPeds = 16,
        DriveAroundObjects = 32, StopAtTrafficLights = 128, AllowWrongWay = 512, AllowMedianCrossing = 262144,
        RespectIntersections = 0x20000000, Normal = 0xC00AB, Emergency = 0xC00244,
    }

    [Flags]
    public enum GetEntitiesFlags
    {
        ConsiderHumanPeds = 1, ConsiderAllPeds = 2, ConsiderAllVehicles = 4, ConsiderAllObjects = 8, All = 15,
    }

    public enum LeaveVehicleFlags { None = 0, LeaveDoorOpen = 256 }

    [Flags]
    public enum EnterVehicleFlags { None = 0, WarpToEntryPoint = 2, WarpIn = 16 }

    public enum AnimationFlags { None = 0, Loop = 1 }

    public enum TaskStatus { None = 0, Preparing = 1, InProgress = 2 }

    public enum FiringPattern : uint { FullAuto = 0xC6EE6B4C }

    public enum WeaponHash : uint { Knife = 0x99B507EA, Pistol = 0x1B06D571 }

    public enum Relationship { Companion = 1, Hate = 5 }
}

// Stand-in for RAGE Plugin Hook's ped tasks: each task is recorded on the ped; the tasks that go to
// a place move the ped, or the vehicle it drives, in a straight line at the task's speed.
using System;

namespace Rage
{
    public sealed class TaskInvoker
    {
        private readonly Ped _ped;

        internal TaskInvoker(Ped ped) { _ped = ped; }

        public TaskStatus CurrentTaskStatus => _ped.IsMoving || _ped.IsEntering ? TaskStatus.InProgress : TaskStatus.None;

        private Task Record(string name, bool keepsMoving = false)
        {
            if (!keepsMoving) _ped.ClearMovement();
            _ped.CurrentTask = name;
            return new Task(_ped);
        }

        private Task GoTo(string name, Vector3 position, Entity entity, float speed, float stopRange)
        {
            Task task = Record(name);
            _ped.MoveTo(position, entity, speed, stopRange);
            return task;
        }

        public Task ClearImmediately() => Record("none");
        public Task Clear() => Record("none");
        public Task ClearSecondary() => Record(_ped.CurrentTask, true);
        public Task StandStill(int milliseconds) => Record("stand still");
        public Task Wander() => Record("wander");
        public Task Cower(int milliseconds) => Record("cower");
        public Task PutHandsUp(int milliseconds, Ped facing) => Record("hands up");
        public Task ReactAndFlee(Ped from) => Record("flee");
        public Task Flee(Ped from, float distance, int milliseconds) => Record("flee");
        public Task FightAgainst(Ped target) => Record("fight #" + target?.Id);
        public Task FightAgainstClosestHatedTarget(float radius) => Record("fight hated targets");
        public Task AimWeaponAt(Ped target, int milliseconds) => Record("aim at #" + target?.Id);
        public Task FireWeaponAt(Ped target, int milliseconds, FiringPattern pattern) => Record("shoot at #" + target?.Id);
        public Task AchieveHeading(float heading) => AchieveHeading(heading, 0);

        /// <summary>
        /// Unlike RAGE Plugin Hook, where the game turns the ped over time, this stub sets the
        /// heading at once and ignores the time limit.
        /// </summary>
        public Task AchieveHeading(float heading, int milliseconds)
        {
            _ped.Heading = heading;
            return Record("turn");
        }

        public Task PlayAnimation(AnimationDictionary dictionary, string name, float blendInSpeed, AnimationFlags flags) => Record("animation " + name);

        public Task EnterVehicle(Vehicle vehicle, int seat) => EnterVehicle(vehicle, seat, 0);

        public Task EnterVehicle(Vehicle vehicle, int seat, EnterVehicleFlags flags)
        {
            Task task = Record("enter vehicle #" + vehicle?.Id);
            _ped.BeginEntering(vehicle, seat, (flags & EnterVehicleFlags.WarpIn) != 0);
            return task;
        }

        public Task LeaveVehicle(LeaveVehicleFlags flags) => LeaveVehicle(_ped.CurrentVehicle, flags);

        /// <summary>
        /// This stub takes the ped out of its seat at once, with no exit as in the game, and
        /// ignores the vehicle argument and the flags.
        /// </summary>
        public Task LeaveVehicle(Vehicle vehicle, LeaveVehicleFlags flags)
        {
            Task task = Record("leave vehicle");
            if (_ped.CurrentVehicle != null) _ped.SetSeat(null, 0);
            return task;
        }

        /// <summary>
        /// These cruise tasks only record a name and stop the ped, whereas in the game the driver
        /// keeps driving.
        /// </summary>
        public Task CruiseWithVehicle(Vehicle vehicle, float speed, VehicleDrivingFlags flags) => Record("cruise");
        public Task CruiseWithVehicle(Vehicle vehicle, float speed, int flags) => Record("cruise");
        public Task CruiseWithVehicle(float speed, VehicleDrivingFlags flags) => Record("cruise");
        public Task CruiseWithVehicle(float speed) => Record("cruise");

        public Task DriveToPosition(Vector3 position, float speed, VehicleDrivingFlags flags) => DriveToPosition(position, speed, flags, 4f);

        public Task DriveToPosition(Vector3 position, float speed, VehicleDrivingFlags flags, float acceptedDistance) =>
            GoTo("drive to " + Describe(position), position, null, speed, acceptedDistance);

        public Task DriveToPosition(Vehicle vehicle, Vector3 position, float speed, VehicleDrivingFlags flags, float acceptedDistance) =>
            DriveToPosition(position, speed, flags, acceptedDistance);

        public Task FollowNavigationMeshToPosition(Vector3 position, float heading, float speed) =>
            FollowNavigationMeshToPosition(position, heading, speed, 0.5f);

        public Task FollowNavigationMeshToPosition(Vector3 position, float heading, float speed, float distanceToSlideAt) =>
            GoTo("go to " + Describe(position), position, null, speed, Math.Max(distanceToSlideAt, 0.5f));

        public Task FollowNavigationMeshToPosition(Vector3 position, float heading, float speed, float distanceToSlideAt, int timeOut) =>
            FollowNavigationMeshToPosition(position, heading, speed, distanceToSlideAt);

        public Task GoStraightToPosition(Vector3 position, float speed, float heading, float distanceToSlideAt, int timeOut) =>
            GoTo("go straight to " + Describe(position), position, null, speed, Math.Max(distanceToSlideAt, 0.5f));

        internal Task GoToEntity(Entity target, float speed, float stopRange) =>
            GoTo("go to #" + target.Id, target.Position, target, speed, stopRange);

        internal Task GoToPosition(Vector3 position, float speed, float stopRange) =>
            GoTo("go to " + Describe(position), position, null, speed, stopRange);

        private static string Describe(Vector3 p) => $"{p.X:0} {p.Y:0} {p.Z:0}";
    }

    /// <summary>A task given to a ped; it is done when the ped is no longer moving or entering.</summary>
    public sealed class Task
    {
        private readonly Ped _ped;

        internal Task(Ped ped) { _ped = ped; }

        public bool IsActive => _ped.IsValid() && (_ped.IsMoving || _ped.IsEntering);

        public void WaitForCompletion(int timeout)
        {
            uint until = Sim.GameTime + (uint)Math.Max(timeout, 0);
            while (IsActive && (timeout < 0 || Sim.GameTime < until))
                GameFiber.Yield();
        }
    }
}

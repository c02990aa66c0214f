// Stand-in for RAGE Plugin Hook's entities (Entity, Ped, Vehicle, Object), blips, cameras and the
// player. Each spawned entity is one object with a numeric id, kept in the world until deleted.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rage
{
    public interface IHandleable
    {
        bool IsValid();
    }

    public static class HandleableExtensions
    {
        /// <summary>False on null and after Delete().</summary>
        public static bool Exists(this IHandleable handleable) => handleable != null && handleable.IsValid();
    }

    public abstract class Entity : IHandleable
    {
        private Vector3 _position;
        private float _heading;
        private bool _deleted;

        protected Entity(Model model, Vector3 position, float heading, int health)
        {
            Id = Sim.NextId();
            Model = model;
            _position = position;
            _heading = heading;
            Health = health;
            Sim.Entities.Add(this);
        }

        public int Id { get; }

        public Model Model { get; }

        public virtual Vector3 Position { get => _position; set => _position = value; }

        public virtual float Heading { get => _heading; set => _heading = (value % 360f + 360f) % 360f; }

        /// <summary>
        /// Only the heading is carried over in this stub, with pitch and roll always zero, unlike
        /// RAGE Plugin Hook, where it is the entity's real rotation.
        /// </summary>
        public Rotator Rotation => new Rotator(0f, 0f, Heading);

        public Vector3 ForwardVector => Vector3.FromHeading(Heading);

        public Vector3 RightVector => Vector3.FromHeading(Heading - 90f);

        public virtual float Speed { get; internal set; }

        /// <summary>
        /// Velocity always points along the heading in this stub, and setting it keeps only its
        /// length; in RAGE Plugin Hook it is the entity's real velocity in any direction.
        /// </summary>
        public Vector3 Velocity { get => ForwardVector * Speed; set => Speed = value.Length(); }

        public int Health { get; set; }

        public bool IsDead => Health <= 0;

        public bool IsAlive => !IsDead;

        public bool IsPersistent { get; set; }

        public bool IsInvincible { get; set; }

        public bool IsPositionFrozen { get; set; }

        public bool IsOnFire { get; set; }

        public void MakePersistent() => IsPersistent = true;

        /// <summary>
        /// Only clears IsPersistent in this stub and nothing ever removes a dismissed entity,
        /// whereas in the game a dismissed entity may be cleaned up once it is no longer needed.
        /// </summary>
        public void Dismiss() => IsPersistent = false;

        public bool IsValid() => !_deleted;

        public virtual void Delete()
        {
            if (_deleted) return;
            _deleted = true;
            Sim.Entities.Remove(this);
        }

        public float DistanceTo(Vector3 position) => Position.DistanceTo(position);

        public float DistanceTo(Entity entity) => Position.DistanceTo(entity.Position);

        public float DistanceTo2D(Vector3 position) => Position.DistanceTo2D(position);

        public float DistanceTo2D(Entity entity) => Position.DistanceTo2D(entity.Position);

        public Blip AttachBlip() => new Blip(this);

        public void Face(Entity entity) => Heading = (entity.Position - Position).ToHeading();

        internal void MoveBy(Vector3 position, float speed)
        {
            Vector3 delta = position - _position;
            if (delta.Length() > 0.01f) _heading = delta.ToHeading();
            _position = position;
            Speed = speed;
        }
    }

    public sealed class Ped : Entity
    {
        private static readonly string[] RandomModels = { "a_m_y_downtown_01", "a_f_y_business_01", "a_m_m_business_01", "a_m_y_stwhi_01", "a_f_m_bevhills_01" };

        private Vehicle _vehicle;
        private int _seat;
        private Vector3? _moveTo;
        private Entity _moveToEntity;
        private float _moveSpeed;
        private float _stopRange;
        private (Vehicle vehicle, int seat, uint at)? _entering;

        public Ped(Model model, Vector3 position, float heading) : base(model, position, heading, 200)
        {
            Tasks = new TaskInvoker(this);
            Inventory = new PedInventory();
        }

        public Ped(Vector3 position) : this(RandomModels[Sim.Random.Next(RandomModels.Length)], position, 0f) { }

        public Ped(Vector3 position, float heading) : this(RandomModels[Sim.Random.Next(RandomModels.Length)], position, heading) { }

        public TaskInvoker Tasks { get; }

        public PedInventory Inventory { get; }

        public bool BlockPermanentEvents { get; set; }
        public bool KeepTasks { get; set; }
        public bool CanBeTargetted { get; set; }
        public bool CanRagdoll { get; set; }
        public bool CanAttackFriendlies { get; set; }
        public int Accuracy { get; set; }
        public int Armor { get; set; }
        public RelationshipGroup RelationshipGroup { get; set; }

        public bool IsCuffed { get; internal set; }

        /// <summary>The task the ped carries out now, as the host lists it.</summary>
        public string CurrentTask { get; internal set; } = "none";

        public Vehicle CurrentVehicle => _vehicle != null && _vehicle.IsValid() ? _vehicle : null;

        public Vehicle LastVehicle { get; private set; }

        public int SeatIndex => _seat;

        public override Vector3 Position
        {
            get => CurrentVehicle != null ? CurrentVehicle.Position : base.Position;
            set { if (CurrentVehicle != null) CurrentVehicle.Position = value; else base.Position = value; }
        }

        public override float Heading
        {
            get => CurrentVehicle != null ? CurrentVehicle.Heading : base.Heading;
            set { if (CurrentVehicle != null) CurrentVehicle.Heading = value; else base.Heading = value; }
        }

        public override float Speed
        {
            get => CurrentVehicle != null ? CurrentVehicle.Speed : base.Speed;
            internal set => base.Speed = value;
        }

        /// <summary>
        /// atGetIn is ignored in this stub and a ped that is still getting in never counts; in RAGE
        /// Plugin Hook, true also counts a ped that is entering.
        /// </summary>
        public bool IsInVehicle(Vehicle vehicle, bool atGetIn) => vehicle != null && CurrentVehicle == vehicle;

        public bool IsInAnyVehicle(bool atGetIn) => CurrentVehicle != null;

        public void WarpIntoVehicle(Vehicle vehicle, int seat) => SetSeat(vehicle, seat);

        public void Kill()
        {
            Health = 0;
            ClearMovement();
        }

        public override void Delete()
        {
            SetSeat(null, 0);
            base.Delete();
        }

        /// <summary>Seats the ped (seat -1 drives, -2 takes any free seat) or, with null, unseats it.</summary>
        internal void SetSeat(Vehicle vehicle, int seat)
        {
            _entering = null;
            if (_vehicle != null)
            {
                Vector3 outside = _vehicle.Position + _vehicle.RightVector * -2f;
                _vehicle.Occupants.Remove(_seat);
                _vehicle = null;
                base.Position = outside;
            }
            if (vehicle == null || !vehicle.IsValid()) return;
            if (seat == -2) seat = vehicle.GetFreePassengerSeatIndex() ?? (vehicle.Driver == null ? -1 : throw new InvalidOperationException("The vehicle has no free seat."));
            if (seat < -1 || seat >= Vehicle.PassengerSeats) throw new ArgumentOutOfRangeException(nameof(seat));
            if (vehicle.Occupants.TryGetValue(seat, out Ped occupant)) occupant.SetSeat(null, 0);
            vehicle.Occupants[seat] = this;
            _vehicle = vehicle;
            LastVehicle = vehicle;
            _seat = seat;
            base.Speed = 0f;
        }

        internal void BeginEntering(Vehicle vehicle, int seat, bool warp)
        {
            if (warp) SetSeat(vehicle, seat);
            else _entering = (vehicle, seat, Sim.GameTime + 1000);
        }

        internal bool IsEntering => _entering != null;

        internal void MoveTo(Vector3 position, Entity entity, float speed, float stopRange)
        {
            _moveTo = position;
            _moveToEntity = entity;
            _moveSpeed = speed > 0f ? speed : 1.4f;
            _stopRange = Math.Max(stopRange, 0.5f);
        }

        internal void ClearMovement()
        {
            _moveTo = null;
            _moveToEntity = null;
            _entering = null;
            base.Speed = 0f;
            if (CurrentVehicle != null && CurrentVehicle.Driver == this) CurrentVehicle.Speed = 0f;
        }

        internal bool IsMoving => _moveTo != null;

        /// <summary>One frame of the current task: entering a vehicle, or going straight toward a place.</summary>
        internal void UpdateMovement(float seconds)
        {
            if (_entering is (Vehicle vehicle, int seat, uint at) && Sim.GameTime >= at)
            {
                try { SetSeat(vehicle, seat); } catch (Exception) { _entering = null; }
            }
            if (_moveTo == null || IsDead || IsCuffed) return;
            Vehicle car = CurrentVehicle;
            if (car != null && car.Driver != this) return;
            Entity mover = (Entity)car ?? this;
            Vector3 target = _moveToEntity != null && _moveToEntity.IsValid() ? _moveToEntity.Position : _moveTo.Value;
            Vector3 delta = target - mover.Position;
            float distance = delta.Length();
            if (distance <= _stopRange)
            {
                _moveTo = null;
                _moveToEntity = null;
                mover.Speed = 0f;
                return;
            }
            float step = Math.Min(_moveSpeed * seconds, distance - _stopRange * 0.5f);
            mover.MoveBy(mover.Position + delta * (step / distance), _moveSpeed);
        }
    }

    public sealed class Vehicle : Entity
    {
        /// <summary>Passenger seats 0..6 behind the driver's seat -1.</summary>
        internal const int PassengerSeats = 7;

        internal readonly Dictionary<int, Ped> Occupants = new Dictionary<int, Ped>();

        public Vehicle(Model model, Vector3 position, float heading) : base(model, position, heading, 1000)
        {
            LicensePlate = "" + (char)('A' + Sim.Random.Next(26)) + Sim.Random.Next(10000000).ToString("D7");
        }

        public Vehicle(Model model, Vector3 position) : this(model, position, 0f) { }

        public bool IsEngineOn { get; set; }
        public bool IsSirenOn { get; set; }
        public bool IsSirenSilent { get; set; }
        public bool CanBeDamaged { get; set; } = true;
        public bool IsDeformationEnabled { get; set; } = true;
        public float EngineHealth { get; set; } = 1000f;
        public float FuelTankHealth { get; set; } = 1000f;
        public bool IsDriveable { get; set; } = true;
        public float TopSpeed { get; set; } = 50f;
        public bool CanTiresBurst { get; set; } = true;
        public string LicensePlate { get; set; }
        /// <summary>
        /// Always false in this stub, unlike RAGE Plugin Hook, which reports whether the vehicle
        /// really is upside down.
        /// </summary>
        public bool IsUpsideDown => false;
        public VehicleMods Mods { get; } = new VehicleMods();

        public Ped Driver => Occupants.TryGetValue(-1, out Ped driver) && driver.IsValid() ? driver : null;

        public int FreePassengerSeatsCount => Enumerable.Range(0, PassengerSeats).Count(s => !Occupants.ContainsKey(s));

        public int? GetFreePassengerSeatIndex()
        {
            for (int seat = 0; seat < PassengerSeats; seat++)
                if (!Occupants.ContainsKey(seat)) return seat;
            return null;
        }

        public Ped CreateRandomDriver()
        {
            Ped driver = new Ped(Position);
            driver.WarpIntoVehicle(this, -1);
            return driver;
        }

        public Vector3 GetOffsetPosition(Vector3 offset) => Position + RightVector * offset.X + ForwardVector * offset.Y + new Vector3(0f, 0f, offset.Z);

        public Vector3 GetOffsetPositionFront(float distance) => Position + ForwardVector * distance;

        /// <summary>
        /// Always gives six new doors in this stub, whatever the model, and opening them changes
        /// nothing; in the game the doors depend on the vehicle.
        /// </summary>
        public VehicleDoor[] GetDoors() => Enumerable.Range(0, 6).Select(i => new VehicleDoor()).ToArray();

        /// <summary>
        /// Does nothing in this stub; in RAGE Plugin Hook it locks or unlocks the vehicle for that
        /// player.
        /// </summary>
        public void SetLockedForPlayer(Player player, bool locked) { }

        public void Explode()
        {
            Health = 0;
            EngineHealth = -4000f;
            IsOnFire = true;
            IsDriveable = false;
            // Only the vehicle's own state and its occupants are touched in this stub; an
            // explosion in the game also harms entities around it.
            foreach (Ped ped in Occupants.Values.ToArray()) ped.Kill();
        }

        public void Repair()
        {
            Health = 1000;
            EngineHealth = 1000f;
            FuelTankHealth = 1000f;
            IsOnFire = false;
            IsDriveable = true;
        }

        public override void Delete()
        {
            foreach (Ped ped in Occupants.Values.ToArray()) ped.SetSeat(null, 0);
            base.Delete();
        }
    }

    public sealed class Object : Entity
    {
        public Object(Model model, Vector3 position, float heading) : base(model, position, heading, 1000) { }
    }

    public sealed class VehicleMods
    {
        public void InstallModKit() { }
        /// <summary>
        /// The mod counts are fixed in this stub and setting an index changes nothing else, while
        /// in the game they depend on the vehicle and change its handling.
        /// </summary>
        public int EngineModCount => 4;
        public int EngineModIndex { get; set; } = -1;
        public int ArmorModCount => 5;
        public int ArmorModIndex { get; set; } = -1;
    }

    public sealed class VehicleDoor
    {
        public bool IsValid() => true;
        public void Open(bool instantly) { }
    }

    public sealed class Player
    {
        internal Player(Ped character) { Character = character; }

        public Ped Character { get; }
    }

    public sealed class Blip : IHandleable
    {
        private Vector3 _position;
        private readonly Entity _entity;
        private bool _deleted;

        public Blip(Vector3 position) { _position = position; Sim.Blips.Add(this); }

        public Blip(Vector3 position, float radius) : this(position) { Scale = radius; }

        public Blip(Entity entity) : this(entity.Position) { _entity = entity; }

        public Vector3 Position
        {
            get => _entity != null && _entity.IsValid() ? _entity.Position : _position;
            set => _position = value;
        }

        public Color Color { get; set; }
        public string Name { get; set; } = "";
        public float Scale { get; set; } = 1f;
        public float Alpha { get; set; } = 1f;
        public bool IsFriendly { get; set; }

        internal bool RouteOn { get; private set; }

        public bool IsRouteEnabled
        {
            get => RouteOn;
            set { if (value) EnableRoute(Color); else DisableRoute(); }
        }

        /// <summary>
        /// The color argument is ignored in this stub and the route is only printed; in RAGE Plugin
        /// Hook a GPS route is drawn in that color.
        /// </summary>
        public void EnableRoute(Color color)
        {
            RouteOn = true;
            Vector3 p = Position;
            Sim.Print("route", $"to {Name} at {p.X:0} {p.Y:0} {p.Z:0}".Replace("to  at", "at"));
        }

        public void DisableRoute() => RouteOn = false;

        public bool IsValid() => !_deleted;

        public void Delete()
        {
            _deleted = true;
            RouteOn = false;
            Sim.Blips.Remove(this);
        }
    }

    public sealed class Camera : IHandleable
    {
        private static readonly List<Camera> Cameras = new List<Camera>();
        private bool _deleted;

        public Camera(bool active) { Active = active; Cameras.Add(this); }

        public bool Active { get; set; }
        public Vector3 Position { get; set; }
        public Rotator Rotation { get; set; }
        public float FOV { get; set; } = 50f;

        /// <summary>Where the camera looks: yaw turns it like a heading, pitch tilts it up.</summary>
        public Vector3 Direction
        {
            get
            {
                double pitch = Rotation.Pitch * Math.PI / 180.0, yaw = Rotation.Yaw * Math.PI / 180.0;
                return new Vector3((float)(-Math.Sin(yaw) * Math.Cos(pitch)), (float)(Math.Cos(yaw) * Math.Cos(pitch)), (float)Math.Sin(pitch));
            }
        }

        public Vector3 RightVector => Vector3.FromHeading(Rotation.Yaw - 90f);

        public Vector3 UpVector
        {
            get
            {
                Vector3 d = Direction, r = RightVector;
                return new Vector3(r.Y * d.Z - r.Z * d.Y, r.Z * d.X - r.X * d.Z, r.X * d.Y - r.Y * d.X);
            }
        }

        public bool IsValid() => !_deleted;

        public void Delete() { _deleted = true; Active = false; Cameras.Remove(this); }

        public static void DeleteAllCameras() { foreach (Camera camera in Cameras.ToArray()) camera.Delete(); }
    }

    public sealed class PedInventory
    {
        private readonly List<WeaponDescriptor> _weapons = new List<WeaponDescriptor>();

        public IList<WeaponDescriptor> Weapons => _weapons;

        public WeaponDescriptor EquippedWeapon { get; set; }

        public WeaponDescriptor GiveNewWeapon(WeaponAsset weapon, short ammo, bool equip)
        {
            WeaponDescriptor descriptor = new WeaponDescriptor(weapon, ammo);
            _weapons.Add(descriptor);
            if (equip) EquippedWeapon = descriptor;
            return descriptor;
        }
    }

    public sealed class WeaponDescriptor
    {
        internal WeaponDescriptor(WeaponAsset asset, short ammo) { Asset = asset; Ammo = ammo; }

        public WeaponAsset Asset { get; }
        public short Ammo { get; }
    }

    public struct WeaponAsset
    {
        public WeaponAsset(string name) { Name = name; }

        public string Name { get; }

        public static implicit operator WeaponAsset(string name) => new WeaponAsset(name);
        public static implicit operator WeaponAsset(WeaponHash hash) => new WeaponAsset("WEAPON_" + hash.ToString().ToUpperInvariant());
    }

    public struct RelationshipGroup
    {
        public RelationshipGroup(string name) { Name = name; }

        public string Name { get; }

        public static implicit operator RelationshipGroup(string name) => new RelationshipGroup(name);
    }

    public struct AnimationDictionary
    {
        public AnimationDictionary(string name) { Name = name; }

        public string Name { get; }

        public static implicit operator AnimationDictionary(string name) => new AnimationDictionary(name);
    }
}

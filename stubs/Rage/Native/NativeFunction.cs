// Stand-in for RAGE Plugin Hook's native calls: NativeFunction.Natives takes any native by its
// NAME_STYLE or PascalCase name; those with an effect on the stand-in world do it, the rest return
// the default of the asked type.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;

namespace Rage.Native
{
    public static class NativeFunction
    {
        public static dynamic Natives { get; } = new NativeCaller();

        /// <summary>Every native called so far, by normalized name, with how often.</summary>
        public static IDictionary<string, int> Calls { get; } = new Dictionary<string, int>();

        private sealed class NativeCaller : DynamicObject
        {
            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                string name = binder.Name.Replace("_", "").ToUpperInvariant();
                Type type = TypeArguments(binder).FirstOrDefault();
                object value = null;
                Sim.Do(() =>
                {
                    lock (Calls) Calls[name] = Calls.TryGetValue(name, out int n) ? n + 1 : 1;
                    value = Invoke(name, args);
                });
                result = type == null ? null : value != null ? Convert.ChangeType(value, type) : type.IsValueType ? Activator.CreateInstance(type) : null;
                return true;
            }

            private static IEnumerable<Type> TypeArguments(InvokeMemberBinder binder)
            {
                foreach (Type t in new[] { binder.GetType() }.Concat(binder.GetType().GetInterfaces()))
                {
                    PropertyInfo property = t.GetProperty("TypeArguments", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (property != null) return ((IEnumerable)property.GetValue(binder)).Cast<Type>();
                }
                for (Type t = binder.GetType(); t != null; t = t.BaseType)
                    foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
                        if (field.Name.IndexOf("typeArguments", StringComparison.OrdinalIgnoreCase) >= 0)
                            return ((IEnumerable)field.GetValue(binder) ?? new Type[0]).Cast<Type>();
                return new Type[0];
            }
        }

        private static float F(object value) => Convert.ToSingle(value);

        private static Vector3 At(object[] a, int i) => new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2]));

        private static object Invoke(string name, object[] a)
        {
            switch (name)
            {
                // The game's native searches for a safe pavement spot near the point; here the
                // point itself is handed back, and false comes only when a ped stands within 1 m
                // of it.
                case "GETSAFECOORDFORPED":
                {
                    Vector3 point = At(a, 0);
                    if (Sim.Entities.OfType<Ped>().Any(p => p.DistanceTo(point) < 1f)) return false;
                    if (a.Length > 4) a[4] = point;
                    return true;
                }
                case "ISPOINTOBSCUREDBYAMISSIONENTITY":
                {
                    Vector3 point = At(a, 0), size = At(a, 3);
                    // Any entity inside the box counts here, not only mission entities.
                    return Sim.Entities.Any(e => Math.Abs(e.Position.X - point.X) <= Math.Abs(size.X) &&
                        Math.Abs(e.Position.Y - point.Y) <= Math.Abs(size.Y) && Math.Abs(e.Position.Z - point.Z) <= Math.Abs(size.Z));
                }
                case "ISPOSITIONOCCUPIED":
                {
                    Vector3 point = At(a, 0);
                    // Only the range is read; the native's later flags for vehicles, peds and
                    // objects and its entity to ignore have no effect here.
                    return Sim.Entities.Any(e => e.DistanceTo(point) <= F(a[3]));
                }
                case "ISCONTROLJUSTPRESSED":
                    return Sim.Input.JustDown((GameControl)Convert.ToInt32(a[1]));
                case "STARTSCRIPTFIRE":
                    // A fire here is just a stored point that never spreads, burns anything or
                    // dies out, unlike a game fire.
                    return Sim.StartFire(At(a, 0));
                case "GETNUMBEROFFIRESINRANGE":
                {
                    Vector3 point = At(a, 0);
                    return Sim.Fires.Values.Count(f => f.DistanceTo(point) <= F(a[3]));
                }
                case "REMOVESCRIPTFIRE":
                    Sim.Fires.Remove(Convert.ToUInt32(a[0]));
                    return null;
                case "TASKSTANDSTILL":
                    (a[0] as Ped)?.Tasks.StandStill(Convert.ToInt32(a[1]));
                    return null;
                case "TASKTURNPEDTOFACEENTITY":
                    if (a[0] is Ped turning && a[1] is Entity faced) turning.Face(faced);
                    return null;
                case "TASKGOTOENTITY":
                    if (a[0] is Ped walker && a[1] is Entity target) walker.Tasks.GoToEntity(target, F(a[4]), F(a[3]));
                    return null;
                case "TASKFOLLOWNAVMESHTOCOORD":
                    (a[0] as Ped)?.Tasks.GoToPosition(At(a, 1), F(a[4]), F(a[6]));
                    return null;
                case "TASKVEHICLEDRIVETOCOORDLONGRANGE":
                    (a[0] as Ped)?.Tasks.GoToPosition(At(a, 2), F(a[5]), F(a[7]));
                    return null;
                case "TASKVEHICLEDRIVEWANDER":
                    (a[0] as Ped)?.Tasks.CruiseWithVehicle(F(a[2]));
                    return null;
                case "SETENTITYHEADING":
                    if (a[0] is Entity turned) turned.Heading = F(a[1]);
                    return null;
                case "SETVEHICLEENGINEON":
                    if (a[0] is Vehicle engine) engine.IsEngineOn = Convert.ToBoolean(a[1]);
                    return null;
                case "SETVEHICLEFORWARDSPEED":
                    if (a[0] is Vehicle moving) moving.Speed = F(a[1]);
                    return null;
                default:
                    return null;
            }
        }
    }
}

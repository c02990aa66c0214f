/*
 * A mutable value type that groups eight float settings: pedestrian and vehicle densities, ambient
 * vehicle range, emergency-traffic chance and siren chance. The constructor copies each argument
 * into the field at the same position, and Default builds a baseline profile.
 */
namespace WestCoastCallouts.Systems
{
    public struct DensityProfile
    {
        public float PedDensity;

        public float VehicleDensity;

        public float ScenarioPedDensity;

        public float ParkedVehicleDensity;

        public float RandomVehicleDensity;

        public float AmbientVehicleRange;

        public float EmergencyTrafficChance;

        public float SirenChance;

        /// <summary>
        /// All eight parameters are float, so two swapped arguments still compile and only show up
        /// as wrong behaviour; keep the call order matching the field order.
        /// </summary>
        public DensityProfile(float pedDensity, float vehicleDensity, float scenarioPedDensity, float parkedVehicleDensity, float randomVehicleDensity, float ambientVehicleRange, float emergencyTrafficChance, float sirenChance)
        {
            PedDensity = pedDensity;

            VehicleDensity = vehicleDensity;

            ScenarioPedDensity = scenarioPedDensity;

            ParkedVehicleDensity = parkedVehicleDensity;

            RandomVehicleDensity = randomVehicleDensity;

            AmbientVehicleRange = ambientVehicleRange;

            EmergencyTrafficChance = emergencyTrafficChance;

            SirenChance = sirenChance;
        }

        /// <summary>
        /// A new struct is built on every read, so editing a copy never changes what later reads of
        /// Default return. All densities and the range are 1.0, and both chances are 0.03.
        /// </summary>
        public static DensityProfile Default
        {
            get
            {
                return new DensityProfile(

                    1.0f,   // Pedestrian Density
                    1.0f,   // Vehicle Density

                    1.0f,   // Scenario Pedestrians
                    1.0f,   // Parked Vehicles

                    1.0f,   // Random Vehicles

                    1.0f,   // Ambient Range

                    0.03f,  // Emergency Traffic Chance
                    0.03f   // Siren Chance
                );
            }
        }
    }
}

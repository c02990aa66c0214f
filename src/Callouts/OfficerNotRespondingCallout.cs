/*
 * Runs a missing-officer callout: one of eleven preset spots is picked and a 150-unit search area
 * is shown. On acceptance an engine-off police car is spawned there, with a 35% chance of a cop
 * seated in the driver seat. MainLogic polls each tick, marks the player's entry into the radius,
 * and within 10 units of the car tags it with a blip and starts one of two scripted subtitle
 * conversations in a separate fiber, chosen by whether the officer was spawned. Each conversation
 * ends the callout when it finishes if it is still running, and End clears the flag, deletes the
 * blips and dismisses the car and officer.
 */
using System;
using System.Drawing;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;

namespace WestCoastCallouts.Callouts
{
    [CalloutInfo("Officer Not Responding", CalloutProbability.Medium)]
    public class OfficerNotRespondingCallout : Callout
    {
        /// <summary>
        /// Spawn point and heading for the police car; the scenes table below holds the only
        /// choices.
        /// </summary>
        private struct SearchScene
        {
            public Vector3 Position;
            public float Heading;

            public SearchScene(Vector3 position, float heading)
            {
                Position = position;
                Heading = heading;
            }
        }

        private SearchScene currentScene;
        private readonly SearchScene[] scenes =
        {
            new SearchScene(new Vector3(466.15f, -1098.51f, 28.81f), 220.88f),
            new SearchScene(new Vector3(119.14f, -1122.67f, 28.76f), 91.7f),
            new SearchScene(new Vector3(-242.57f, -1047.82f, 27.1f), 346.48f),
            new SearchScene(new Vector3(-360.01f, -974.24f, 30.64f), 356.94f),
            new SearchScene(new Vector3(-599.02f, -821.26f, 25.38f), 70.38f),
            new SearchScene(new Vector3(-642.87f, -918.16f, 23.55f), 222.3f),
            new SearchScene(new Vector3(-194.4f, -1530.13f, 33.31f), 187.33f),
            new SearchScene(new Vector3(-127.41f, -1619.69f, 31.75f), 319.04f),
            new SearchScene(new Vector3(-475.02f, -1889.42f, 17.22f), 309.63f),
            new SearchScene(new Vector3(381.59f, -84.21f, 66.93f), 96.43f),
            new SearchScene(new Vector3(327.69f, 483.47f, 150.7f), 190.78f)
        };

        private Vehicle policeCar;
        private Ped officer;

        private Blip areaBlip;
        private Blip policeCarBlip;

        /// <summary>
        /// Loop condition for MainLogic and checked by each conversation before it calls End; End
        /// clears it.
        /// </summary>
        private bool calloutRunning;
        /// <summary>
        /// One-shot flags that keep the area-entry message and the car discovery from firing more
        /// than once.
        /// </summary>
        private bool enteredSearchArea;
        private bool policeCarFound;
        private bool officerInCar;

        /// <summary>
        /// Used for the preview blip, the area blip and the player's entry distance, all measured
        /// from the car's spawn point.
        /// </summary>
        private const float SearchRadius = 150f;

        private readonly Random rng = new Random();

        /// <summary>
        /// Returns false when the callout is disabled or the chance roll fails; otherwise any scene
        /// can be picked, with no distance check against the player.
        /// </summary>
        public override bool OnBeforeCalloutDisplayed()
        {
            if (!PluginConfig.OfficerNotRespondingEnabled)
                return false;

            if (!PluginConfig.RollChance(
                PluginConfig.OfficerNotRespondingChance
            ))
                return false;

            currentScene =
                scenes[
                    rng.Next(scenes.Length)
                ];

            ShowCalloutAreaBlipBeforeAccepting(
                currentScene.Position,
                SearchRadius
            );

            CalloutMessage =
                "Officer Not Responding";

            CalloutPosition =
                currentScene.Position;

            Functions.PlayScannerAudioUsingPosition(
                "ATTENTION_ALL_UNITS OFFICER_NOT_RESPONDING IN_OR_ON_POSITION",
                currentScene.Position
            );

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Game.DisplayNotification(
                "~b~Dispatch:~s~ A patrol unit stopped responding. Investigate the area."
            );

            // Centred on the car's own spawn point, so the car always sits in the middle of the
            // search circle.
            areaBlip = new Blip(
                currentScene.Position,
                SearchRadius
            );

            areaBlip.Color =
                Color.FromArgb(
                    110,
                    Color.Yellow
                );

            areaBlip.Name =
                "Search Area";

            areaBlip.EnableRoute(
                Color.Yellow
            );

            policeCar = new Vehicle(
                "POLICE",
                currentScene.Position,
                currentScene.Heading
            );

            policeCar.IsPersistent = true;
            policeCar.IsEngineOn = false;

            officerInCar = false;

            // rng.Next(100) returns 0 to 99, and the 35 values 0 to 34 spawn the officer inside
            // the car.
            if (rng.Next(100) < 35)
            {
                officerInCar = true;

                officer = new Ped(
                    "s_m_y_cop_01",
                    currentScene.Position,
                    currentScene.Heading
                );

                officer.IsPersistent = true;
                officer.BlockPermanentEvents = true;

                // Seat -1 is the driver's seat.
                officer.WarpIntoVehicle(
                    policeCar,
                    -1
                );
            }

            // Raised before MainLogic starts so its loop does not exit on the first check.
            calloutRunning = true;

            GameFiber.StartNew(MainLogic);

            return base.OnCalloutAccepted();
        }

        /// <summary>
        /// Runs in its own fiber, one pass per game tick. The loop continues after the car is
        /// found, so the debug key and the missing-car check still work during a conversation.
        /// </summary>
        private void MainLogic()
        {
            while (calloutRunning)
            {
                GameFiber.Yield();

                if (PluginConfig.EnableDebugEndKey)
                {
                    bool keyPressed =
                        Game.IsKeyDownRightNow(
                            PluginConfig.DebugEndKey
                        );

                    bool controllerPressed =
                        PluginConfig.EnableControllerBindings
                        && Game.IsControlPressed(
                            0,
                            PluginConfig.DebugEndController
                        );

                    if (keyPressed || controllerPressed)
                    {
                        Game.DisplayNotification(
                            "~y~Callout ended manually."
                        );
                        End();
                        return;
                    }
                }

                // If the car no longer exists there is nothing to find, so the callout ends.
                if (policeCar == null || !policeCar.Exists())
                {
                    End();
                    return;
                }

                float playerDistance =
                    Game.LocalPlayer.Character
                        .DistanceTo(currentScene.Position);

                float carDistance =
                    Game.LocalPlayer.Character
                        .DistanceTo(policeCar);

                // The first tick inside 150 units stops the route to the area and shows the search
                // help; the area blip itself stays until the car is found.
                if (!enteredSearchArea
                    && playerDistance <= SearchRadius)
                {
                    enteredSearchArea = true;

                    if (areaBlip != null
                        && areaBlip.Exists())
                    {
                        areaBlip.DisableRoute();
                    }

                    Game.DisplayNotification(
                            "~y~You entered the search area."
                        );

                    Game.DisplayHelp(
                        "Search the area for the missing police unit."
                        );
                }

                // Within 10 units of the car the area blip is removed, the car gets a blue blip,
                // and the conversation matching officerInCar starts once.
                if (!policeCarFound && carDistance <= 10f)
                {
                    policeCarFound = true;

                    if (areaBlip != null && areaBlip.Exists())
                    {
                        areaBlip.DisableRoute();
                        areaBlip.Delete();
                    }

                    policeCarBlip = policeCar.AttachBlip();

                    policeCarBlip.Color = Color.Blue;
                    policeCarBlip.Name = "Police Vehicle";

                    if (officerInCar)
                    {
                        StartOfficerConversation();
                    }
                    else
                    {
                        StartEmptyCarConversation();
                    }
                }
            }
        }

        /// <summary>
        /// Plays the empty-car exchange; waits are in milliseconds, so End comes about 76.5 s after
        /// discovery (6.5 s, then 60 s, then 10 s).
        /// </summary>
        private void StartEmptyCarConversation()
        {
            GameFiber.StartNew(() =>
            {
                Game.DisplaySubtitle(
                    "~b~You:~s~ Dispatch, I found the patrol vehicle. It is empty, no sign of the officer.",
                    7000
                );

                GameFiber.Wait(6500);

                Game.DisplaySubtitle(
                    "~b~Dispatch:~s~ Copy that. Keep clear of the vehicle, we will handle the situation from here.",
                    6000
                );

                GameFiber.Wait(60000);

                Game.DisplaySubtitle(
                    "~b~Dispatch:~s~ Update on the missing officer: we confirmed the officer involved in the earlier pursuit was injured and transported to the hospital. The vehicle belongs to that unit. Additional teams are handling the scene now. Thank you for checking the area.",
                    12000
                );

                GameFiber.Wait(10000);

                // The player may already have ended the callout with the debug key during the
                // waits, so End is called only if it is still running.
                if (calloutRunning) End();
            });
        }
        /// <summary>
        /// Plays the sleeping-officer exchange; the waits add up to 27 s (5.5 + 6 + 4.5 + 4.5 +
        /// 6.5) before End.
        /// </summary>
        private void StartOfficerConversation()
        {
            GameFiber.StartNew(() =>
            {
                Game.DisplaySubtitle(
                    "~b~You:~s~ Hey officer, dispatch has been trying to reach you. Are you okay?",
                    6000
                );

                GameFiber.Wait(5500);

                Game.DisplaySubtitle(
                    "~b~Officer:~s~ Yeah... sorry about that. Long night. I must have fallen asleep in the car.",
                    6500
                );

                GameFiber.Wait(6000);

                Game.DisplaySubtitle(
                    "~b~You:~s~ Dispatch, officer is okay. No emergency here.",
                    5000
                );

                GameFiber.Wait(4500);

                Game.DisplaySubtitle(
                    "~b~Dispatch:~s~ Copy that. Thanks for checking on the unit.",
                    5000
                );

                GameFiber.Wait(4500);

                Game.DisplaySubtitle(
                    "~b~Officer:~s~ Appreciate it. Now do me a favor and clear out before command hears about this.",
                    7000
                );

                GameFiber.Wait(6500);

                if (calloutRunning) End();
            });
        }

        /// <summary>
        /// Clearing the flag first stops MainLogic at its next check; blips are then deleted and
        /// the car and officer handed back to the game with Dismiss rather than deleted.
        /// </summary>
        public override void End()
        {
            calloutRunning = false;
            base.End();
            Game.DisplayHelp("");
            if (areaBlip != null && areaBlip.Exists())                 areaBlip.Delete();              if (policeCarBlip != null && policeCarBlip.Exists()) policeCarBlip.Delete();              if (officer != null && officer.Exists()) officer.Dismiss();              if (policeCar != null && policeCar.Exists()) policeCar.Dismiss();                Game.DisplayNotification(
                "~b~Officer Not Responding~s~ concluded."
        );
        }
    }
}

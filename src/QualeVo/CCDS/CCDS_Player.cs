using UnityEngine;

namespace QualeVo.CCDS
{
    /// <summary>
    /// The player's vehicle: health, speed / drift / stunt scores, felony and busting by the
    /// police, the garage timer. Busted, released and wrecked are raised as CCDS_Events for the
    /// local player.
    /// </summary>
    public class CCDS_Player : ACCDS_Vehicle
    {
        /// <summary>
        /// Above this speed (km/h) the player is speeding.
        /// </summary>
        private const float SpeedingSpeed = 100f;

        /// <summary>
        /// Below this speed (km/h) near the police, the player is being busted.
        /// </summary>
        private const float BustingSpeed = 10f;

        /// <summary>
        /// Busting points per second near the police while slow; busted at 100.
        /// </summary>
        private const float BustingRate = 25f;

        /// <summary>
        /// Fine per felony point when busted.
        /// </summary>
        private const float FinePerFelony = 100f;

        /// <summary>
        /// A collision's impulse is divided by this to give the damage.
        /// </summary>
        private const float ImpulseToDamage = 6000f;

        [Header("Player")]
        [Tooltip("Name of the player, shown to the others.")]
        public string playerName = "";

        [Tooltip("Colour of the player, shown to the others.")]
        public Color playerColor = Color.white;

        [Tooltip("Save name of the vehicle.")]
        public string vehicleSaveName = "";

        [Tooltip("Is this the vehicle of the local player?")]
        public bool isLocalPlayer = false;

        [Tooltip("Takes no damage.")]
        public bool invincibleMode = false;

        [Header("Scores")]
        [Tooltip("Score earned by speeding.")]
        public float score_Speed;

        [Tooltip("Score earned by drifting.")]
        public float score_Drift;

        [Tooltip("Score earned in the air.")]
        public float score_Stunt;

        [Tooltip("Scores are multiplied by this.")]
        public float scoreMultiplier = 1f;

        /// <summary>
        /// Seconds spent speeding, drifting and in the air.
        /// </summary>
        [HideInInspector]
        public float speedingTime, driftingTime, stuntingTime;

        [Header("Police")]
        [Tooltip("Felony level, raised by speeding near the police.")]
        public float felony;

        [Tooltip("Felony is multiplied by this.")]
        public float felonyMultiplier = 1f;

        [Tooltip("Busting progress, 0 to 100; busted at 100.")]
        public float busting;

        [Tooltip("Busting is multiplied by this.")]
        public float bustingMP = 1f;

        [Tooltip("Fine to pay to be released.")]
        public float policeFineMoney;

        [Tooltip("Is the player busted?")]
        public bool busted = false;

        [Tooltip("Is the police near the player?")]
        public bool policeNearby = false;

        [Tooltip("Is the police chasing the player?")]
        public bool inPursue = false;

        [Header("Garage")]
        [Tooltip("Is the player standing in the garage marker?")]
        public bool garaging = false;

        [Tooltip("Seconds spent in the garage marker.")]
        public float timeForGarage;

        /// <summary>
        /// Keep the velocity when the vehicle is enabled (set while it is moved between modes).
        /// </summary>
        [HideInInspector]
        public bool skipVelocityResetOnEnable = false;

        /// <summary>
        /// Total score: speed, drift and stunt.
        /// </summary>
        public float Score
        {
            get
            {
                return score_Speed + score_Drift + score_Stunt;
            }
        }

        /// <summary>
        /// Is a mission running?
        /// </summary>
        public bool OnMission
        {
            get
            {
                return CCDS_GameplayManager.Instance != null && CCDS_GameplayManager.Instance.OnMission;
            }
        }

        /// <summary>
        /// Can the player drive the vehicle now?
        /// </summary>
        public bool CanControl
        {
            get
            {
                return CarController != null && CarController.canControl;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            if (skipVelocityResetOnEnable || CarController == null || CarController.Rigid == null)
                return;

            CarController.Rigid.linearVelocity = Vector3.zero;
            CarController.Rigid.angularVelocity = Vector3.zero;
        }

        private void Update()
        {
            timeForGarage = garaging ? timeForGarage + Time.deltaTime : 0f;

            if (!isLocalPlayer || CarController == null || !IsAlive || busted)
                return;

            float speed = CarController.absoluteSpeed;

            if (speed > SpeedingSpeed)
            {
                speedingTime += Time.deltaTime;
                score_Speed += speed * Time.deltaTime * .1f * scoreMultiplier;

                if (policeNearby)
                    felony += Time.deltaTime * felonyMultiplier;
            }

            if (IsDrifting())
            {
                driftingTime += Time.deltaTime;
                score_Drift += speed * Time.deltaTime * .1f * scoreMultiplier;
            }

            if (!CarController.IsGrounded)
            {
                stuntingTime += Time.deltaTime;
                score_Stunt += Time.deltaTime * 10f * scoreMultiplier;
            }

            if (policeNearby && speed < BustingSpeed)
                busting += Time.deltaTime * BustingRate * bustingMP;
            else
                busting = Mathf.MoveTowards(busting, 0f, Time.deltaTime * BustingRate);

            if (busting >= 100f)
                Busted();
        }

        private bool IsDrifting()
        {
            RCCP_WheelCollider[] wheels = CarController.AllWheelColliders;

            for (int i = 0; i < wheels.Length; i++)
            {
                if (wheels[i] != null && wheels[i].driftMode)
                    return true;
            }

            return false;
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (invincibleMode || !IsAlive || !isLocalPlayer)
                return;

            health = Mathf.Clamp(health - collision.impulse.magnitude / ImpulseToDamage * damageMP, 0f, 100f);

            if (health <= 0f)
                Wrecked();
        }

        /// <summary>
        /// The player is busted: control is taken and a fine is set by the felony.
        /// </summary>
        private void Busted()
        {
            busted = true;
            busting = 100f;
            policeFineMoney = Mathf.Max(1f, felony) * FinePerFelony;
            RCCP.SetControl(CarController, false);

            if (isLocalPlayer)
                CCDS_Events.Event_OnLocalPlayerBusted(this);
        }

        /// <summary>
        /// Releases a busted player: felony, busting and fine are cleared and control given back.
        /// </summary>
        public void ReleaseFromBusted()
        {
            busted = false;
            busting = 0f;
            felony = 0f;
            policeFineMoney = 0f;

            if (!ControlLocked && CarController != null)
                RCCP.SetControl(CarController, true);

            if (isLocalPlayer)
                CCDS_Events.Event_OnLocalPlayerReleased(this);
        }

        /// <summary>
        /// Wrecks the vehicle and tells the game when it is the local player's.
        /// </summary>
        public override void Wrecked()
        {
            base.Wrecked();

            if (isLocalPlayer)
                CCDS_Events.Event_OnLocalPlayerWrecked(this);
        }

        /// <summary>
        /// Puts the vehicle back on its wheels where it is, stopped.
        /// </summary>
        public void HardResetVehicle()
        {
            if (CarController == null)
                return;

            Vector3 forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up);

            if (forward.sqrMagnitude < .001f)
                forward = Vector3.forward;

            RCCP.Transport(CarController, transform.position + Vector3.up * 2f, Quaternion.LookRotation(forward), true);
        }
    }
}

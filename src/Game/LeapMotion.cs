using System;
using UnityEngine;

namespace Vendetta.Game
{
    /// <summary>
    /// One monster's leap, played by hand: a crouch (squashed), the leap itself (an arc from
    /// where it stands to where it lands, pitching forward on the way), then a landing in
    /// which it stretches back to its own size. Its scale is given back on every outcome.
    ///
    /// While it is in the air its NavMeshAgent is off and its Rigidbody kinematic, so nothing
    /// else moves it. A monster that dies mid-leap is put down at the landing spot at its own
    /// size and is not handed back to the game as landed.
    /// </summary>
    public class LeapMotion
    {
        // How long it stands stretched once landed, before it is its own monster again.
        const float LandSeconds = 0.60f;

        // How tall it is while crouched, and while it is in the air (1 is its own size).
        const float CrouchHeight = 0.7f;
        const float AirHeight = 1.12f;

        public readonly Component C;

        enum Phase { Crouch, Air, Land }

        readonly Vector3 _scale;        // its own size, given back afterwards
        readonly Component _agent;      // its own NavMeshAgent, off while it leaps
        readonly Component _body;       // its own Rigidbody, so nothing shoves it mid-leap
        readonly Func<bool> _alive;
        readonly Action<Vector3> _placed;          // told the landing spot once it lands alive

        Phase _phase;
        float _time;
        float _length;                  // how long the current phase runs

        float _peak;                    // how high it gets along the way
        float _yaw;                     // which way it faces as it leaps

        Vector3 _from, _to;
        bool _wasKinematic;             // its own physics setting, put back on landing

        public bool Done { get; private set; }
        public bool InAir { get { return !Done && _phase == Phase.Air; } }
        public bool Moving { get { return !Done && _phase != Phase.Crouch; } }

        /// <summary>crouchSeconds is how long the crouch lasts.</summary>
        public LeapMotion(Component monster, float crouchSeconds, Func<bool> alive, Action<Vector3> placed)
        {
            C = monster;
            _alive = alive;
            _placed = placed;
            _scale = monster.transform.localScale;
            _agent = Get("UnityEngine.AI.NavMeshAgent");
            _body = Get("UnityEngine.Rigidbody");
            // At least 0.05 s, so the phase always has a length to divide by.
            _length = Math.Max(0.05f, crouchSeconds);
        }

        Component Get(string type)
        {
            Type t = Reflect.FindType(type);
            return t == null ? null : C.GetComponent(t);
        }

        /// <summary>False while its agent is already switched off.</summary>
        public bool CanJump { get { return !_agent || Reflect.GetBool(_agent, "enabled", true); } }

        public void Jump(Vector3 to)
        {
            _phase = Phase.Air;
            _time = 0f;
            _from = C.transform.position;
            _to = to;
            float dx = to.x - _from.x, dz = to.z - _from.z;
            float ground = (float)Math.Sqrt(dx * dx + dz * dz);
            // In degrees, with 0 along +z; a leap straight along +x gives 90.
            _yaw = (float)(Math.Atan2(dx, dz) * 180.0 / Math.PI);
            // Higher than the higher of the two, and higher and longer the further it goes.
            _peak = Math.Max(_from.y, to.y) + 2.5f + ground * 0.08f;
            // CrouchHeight's 0.7 serves here as a base time in seconds: a ground distance of 20
            // gives 0.7 + 0.4 = 1.1 s, clamped to 0.75..1.5.
            _length = Math.Min(1.5f, Math.Max(0.75f, CrouchHeight + ground * 0.02f));
            if (_agent) Reflect.Set(_agent, "enabled", false);
            // Kinematic, so physics doesn't push it while it is in the air.
            if (_body)
            {
                _wasKinematic = Reflect.GetBool(_body, "isKinematic", true);
                Reflect.Set(_body, "isKinematic", true);
            }
        }

        /// <summary>Ends a crouch and gives it its own size back; a leap already in the air goes on.</summary>
        public void Cancel()
        {
            if (Done || _phase == Phase.Air) return;
            if (C) C.transform.localScale = _scale;
            Done = true;
        }

        public void Tick(float dt)
        {
            if (Done) return;
            if (!C) { Done = true; return; }

            _time += dt;
            float t = Math.Min(1f, _time / _length);

            switch (_phase)
            {
                case Phase.Crouch:
                    // Went down in the crouch (or is never going to start one): done with it.
                    if (!_alive() || _time > _length + 3f) { Cancel(); return; }
                    // Goes from 1 down to CrouchHeight (0.7) across the crouch.
                    Stretch(1f - 0.3f * t);
                    break;

                case Phase.Air:
                    C.transform.position = PointAt(_from, _to, _peak, t);
                    // Pitches from -25 to +25 degrees over the leap.
                    C.transform.rotation = Quaternion.Euler(-25f + 50f * t, _yaw, 0f);
                    Stretch(AirHeight);
                    if (t >= 1f) Land();
                    break;

                case Phase.Land:
                    // Goes from 0.7 back up to 1.0 over LandSeconds.
                    Stretch(CrouchHeight + 0.3f * t);
                    if (t >= 1f)
                    {
                        C.transform.localScale = _scale;
                        Done = true;
                    }
                    break;
            }
        }

        void Land()
        {
            C.transform.position = _to;
            C.transform.rotation = Quaternion.Euler(0f, _yaw, 0f);
            // Physics is given back before the alive check, so a dead monster gets it too; the
            // agent is switched on only for a live one.
            if (_body) Reflect.Set(_body, "isKinematic", _wasKinematic);
            if (!_alive())
            {
                // It died on the way: its own size back, and no landing.
                C.transform.localScale = _scale;
                Done = true;
                return;
            }
            if (_agent) Reflect.Set(_agent, "enabled", true);
            _placed(_to);
            _phase = Phase.Land;
            _time = 0f;
            _length = LandSeconds;
        }

        // Scaled in height, and the other way in width.
        void Stretch(float height)
        {
            // Width moves half as far the other way: height 0.7 gives width 1.15, and height 1.12
            // gives 0.94.
            float width = 1f + (1f - height) * 0.5f;
            C.transform.localScale = new Vector3(_scale.x * width, _scale.y * height, _scale.z * width);
        }

        /// <summary>
        /// Where it is along a leap at time t: easing along the ground, rising to the peak
        /// until 0.45 of the way, then coming down to the landing spot.
        /// </summary>
        public static Vector3 PointAt(Vector3 from, Vector3 to, float peak, float t)
        {
            float g = (float)Math.Pow(t, 1.6);                   // ground speed eases in
            // u smooths g. At t 0.5, g is about 0.33 and u about 0.25, so a quarter of the ground
            // is covered by half time.
            float u = g * g * (3f - 2f * g);
            float rise = t < 0.45f ? 1f - t / 0.45f : (t - 0.45f) / 0.55f;
            // Height is from.y at t 0, the peak at t 0.45, and to.y at t 1.
            float height = peak - (peak - (t < 0.45f ? from.y : to.y)) * rise * rise;
            return new Vector3(from.x + (to.x - from.x) * u,
                               height,
                               from.z + (to.z - from.z) * u);
        }
    }
}

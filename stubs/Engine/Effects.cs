// Stand-in for the game engine, written from the mod's calls; not the real thing.
// Particle systems, renderers and animators: holders of the values set on them; nothing plays or draws.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        private Material _own;
        public Material sharedMaterial { get; set; }
        /// <summary>This renderer's own material: made on first use as a copy of the shared one, which it then replaces.</summary>
        public Material material
        {
            get
            {
                if (_own == null && sharedMaterial != null) sharedMaterial = _own = new Material(sharedMaterial);
                return _own;
            }
            set => sharedMaterial = _own = value;
        }
    }

    public partial class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();
        public void SetBool(string name, bool value) => _bools[name] = value;
        public bool GetBool(string name) => _bools.TryGetValue(name, out var v) && v;
    }

    public partial class ParticleSystem : Component
    {
        private MinMaxGradient _startColor = new MinMaxGradient(Color.white);
        private MinMaxCurve _startLifetime = new MinMaxCurve(5f), _rateOverTime = new MinMaxCurve(10f);
        private int _maxParticles = 1000;
        private Burst[] _bursts = new Burst[0];

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        public partial struct MinMaxCurve
        {
            public float constantMin, constantMax;
            /// <summary>The single value of a constant curve: the same field as constantMax.</summary>
            public float constant { get => constantMax; set => constantMax = value; }
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
        }

        public partial struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
        }

        public partial struct Burst
        {
            public MinMaxCurve count;
        }

        /// <summary>A view on the system: setting a property writes through to it.</summary>
        public partial struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            public MinMaxGradient startColor { get => _ps._startColor; set => _ps._startColor = value; }
            public MinMaxCurve startLifetime { get => _ps._startLifetime; set => _ps._startLifetime = value; }
            public int maxParticles { get => _ps._maxParticles; set => _ps._maxParticles = value; }
        }

        public partial struct EmissionModule
        {
            private readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }
            public MinMaxCurve rateOverTime { get => _ps._rateOverTime; set => _ps._rateOverTime = value; }
            public int burstCount => _ps._bursts.Length;
            /// <summary>Copies the bursts into the array; returns how many were copied.</summary>
            public int GetBursts(Burst[] bursts)
            {
                int n = System.Math.Min(bursts.Length, _ps._bursts.Length);
                System.Array.Copy(_ps._bursts, bursts, n);
                return n;
            }
            public void SetBursts(Burst[] bursts) => _ps._bursts = (Burst[])bursts.Clone();
        }
    }
}

// Stand-in for Unity's particle force field, the volume a Demister uses to push the mist back (the game reaches it by reflection).
namespace UnityEngine
{
    public partial class ParticleSystemForceField : Behaviour
    {
        public float endRange { get; set; } = 6f;
    }
}

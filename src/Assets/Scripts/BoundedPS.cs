/*
 * Keeps live particles inside a box the size of the shape module's scale, centred on this object.
 * Each LateUpdate, a particle that leaves one side is wrapped round to the opposite side.
 */
using UnityEngine;

public class BoundedParticleSystem : MonoBehaviour {

    ParticleSystem pSystem;
    ParticleSystem.Particle[] particles;
    Transform xForm;

    void Awake() {
        xForm = transform;
        Initialize();
    }

    void LateUpdate() {
        Vector3 scale = pSystem.shape.scale;
        Vector3 halfScale = scale * 0.5f;
        Vector3 platformPos = xForm.position - halfScale;

        //gets all live particles
        int aliveParticlesCount = pSystem.GetParticles(particles);

        for (int i = 0; i < aliveParticlesCount; ++i) {
            Vector3 loc = particles[i].position - platformPos;

            // Repeat wraps each axis into the range 0 to scale; with scale.x 10, a loc.x of 12
            // becomes 2 and -1 becomes 9.
            loc.x = Mathf.Repeat(loc.x, scale.x);
            loc.y = Mathf.Repeat(loc.y, scale.y);
            loc.z = Mathf.Repeat(loc.z, scale.z);

            particles[i].position = loc + platformPos;
        }

        pSystem.SetParticles(particles, aliveParticlesCount);
    }

    void Initialize() {
        if (pSystem == null) {
            pSystem = GetComponent<ParticleSystem>();
        }

        // The buffer is sized to maxParticles so GetParticles can return every live particle.
        if (particles == null || particles.Length < pSystem.main.maxParticles) {
            particles = new ParticleSystem.Particle[pSystem.main.maxParticles];
        }
    }
}

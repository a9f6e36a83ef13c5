/*
 * Solves projectile quantities under Unity's gravity for a launch with a fixed vertical
 * displacement, with angles in radians. Each property returns a value set on it directly.
 * Otherwise, once its inputs are set, it solves the value with the matching static formula and
 * caches it; without those inputs it returns 0 and caches nothing. Cached values are never
 * cleared, so a later setter does not change values already computed.
 */
using UnityEngine;

public class Parabola
{
    /// <summary>
    /// The solvers read this public field, while the null checks look at _yDisplacement; only the
    /// constructor sets that, so it is never null.
    /// </summary>
    public float yDisplacement;

    float? _yDisplacement, _distance, _flightTime, _speed, _angle, _maximumHeight;

    public Parabola(float yDisplacement)
    {
        _yDisplacement = this.yDisplacement = yDisplacement;
    }

    public float distance
    {
        get
        {
            if (_distance == null)
            {
                if (_angle != null && _speed != null && _yDisplacement != null)
                    _distance = SolveDistance(angle, speed, yDisplacement);
                else
                    return 0;
            }
            return _distance.Value;
        }
        set { _distance = value; }
    }

    public static float SolveDistance(float angle, float speed, float yDisplacement)
    {
        // knowledge from https://en.wikipedia.org/wiki/Projectile_motion
        float cos_ang = Mathf.Cos(angle);
        float sin_ang = Mathf.Sin(angle);
        // For gravity -9.81, angle 0, speed 10 and yDisplacement -5 (landing 5 below), the root is
        // sqrt(98.1) = 9.90 and distance = 10/9.81 × 9.90 ≈ 10.1. A landing higher than the peak
        // makes the root argument negative and gives NaN.
        return speed * cos_ang / -gravity * (speed * sin_ang + Mathf.Sqrt(speed * speed * sin_ang * sin_ang + 2 * gravity * yDisplacement));
    }

    public float flightTime
    {
        get
        {
            if (_flightTime == null)
            {
                if (_angle != null && _yDisplacement != null && _speed != null)
                    _flightTime = SolveFlightTime(angle, yDisplacement, speed);
                else
                    return 0;
            }
            return _flightTime.Value;
        }
        set { _flightTime = value; }
    }

    public static float SolveFlightTime(float angle, float yDisplacement, float speed)
    {

        // Time of flight = v sin θ / g + (sqrt((v sin θ)^2 + 2 g h)) / g

        float sin_ang = Mathf.Sin(angle);
        // With the same numbers, flight time = 0 + 9.90/9.81 ≈ 1.01 s.
        return speed * sin_ang / -gravity + Mathf.Sqrt(speed * speed * sin_ang * sin_ang + 2 * gravity * yDisplacement) / -gravity;

    }

    public float speed
    {
        get
        {
            if (_speed == null)
            {
                if (_angle != null && _yDisplacement != null && _distance != null)
                    _speed = SolveSpeed(angle, yDisplacement, distance);
                else
                    return 0;
            }
            return _speed.Value;
        }
        set { _speed = value; }
    }

    public static float SolveSpeed(float angle, float yDisplacement, float distance)
    {
        float inverseCos = 1 / Mathf.Cos(angle);
        float tan = Mathf.Tan(angle);
        // For angle 45°, distance 10 and yDisplacement 0: -9.81 × 100 × 2 / (0 − 20) = 98.1, so
        // speed ≈ 9.9. The argument is positive only while yDisplacement stays below distance ×
        // tan(angle).
        return Mathf.Sqrt(gravity * distance * distance * inverseCos * inverseCos / (2 * yDisplacement - 2 * distance * tan));
    }

    public static float SolveSpeed(float angle, Vector3 displacement)
    {
        return SolveSpeed(angle, displacement.y, displacement.xz().magnitude);
    }

    public float angle
    {
        get
        {
            if (_angle == null)
            {
                // Needs only speed and distance and ignores yDisplacement.
                if (_speed != null && _distance != null)
                    _angle = SolveAngle(speed, distance);
                else
                    return 0;
            }
            return _angle.Value;
        }
        set { _angle = value; }
    }

    public static float SolveAngle(float speed, float distance)
    {
        // Assumes level ground and returns the lower of the two angles that reach distance. For
        // speed 10 and distance 10.19, asin(1) gives π/4. Any distance beyond speed²/9.81 gives
        // NaN.
        return .5f * Mathf.Asin(-gravity * distance / (speed * speed));
    }

    public float maximumHeight
    {
        get
        {
            if (_maximumHeight == null)
            {
                if (_angle != null && _speed != null)
                    _maximumHeight = SolveMaximumHeight(angle, speed);
                else
                    return 0;
            }
            return _maximumHeight.Value;
        }
        set { _maximumHeight = value; }
    }

    public static float SolveMaximumHeight(float angle, float speed)
    {
        float sin_ang = Mathf.Sin(angle);
        // Height of the peak above the start; for angle 90° and speed 10 it is 100/19.62 ≈ 5.1.
        return speed * speed * sin_ang * sin_ang / (2f * -gravity);
    }

    // Physics.gravity.y, negative (down): the formulas' g is -gravity and their h is -yDisplacement (the landing's height above the start)
    public static float gravity = Physics.gravity.y;
}

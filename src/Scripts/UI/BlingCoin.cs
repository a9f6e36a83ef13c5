using UnityEngine;

// One coin of CoinBlinger's reward animation, in the blinger's own space (canvas positions). From
// nextMove it flies out from startPos to endPos (motion curve A), waits for its turn (coinMoveBDelay +
// bMoveDelay) and flies into the HUD's coin counter (motion curve B), which then counts its coinValue;
// the first coin in plays the reward sound.
public class BlingCoin : MonoBehaviour
{
	public Vector3 startPos;
	public Vector3 endPos;
	public Transform xForm;
	public float nextMove;
	public float bMoveDelay;
	public int coinValue = 1;

	enum Phase { Waiting, Out, Holding, In }

	Phase phase;
	float phaseStart;
	Vector3 inFrom;

	void Awake()
	{
		xForm = transform;
	}

	void OnEnable()
	{
		phase = Phase.Waiting;
		xForm.localPosition = startPos;
	}

	static float Evaluate(AnimationCurve curve, float t)
	{
		return curve != null && curve.length > 0 ? curve.Evaluate(t) : t;
	}

	// Where the coins go, in the blinger's space: the HUD's coin counter, or the blinger when there is no HUD.
	Vector3 Target(CoinBlinger blinger)
	{
		if (CommonScreen.instance != null && CommonScreen.instance.coinsObjectTarget != null)
			return blinger.transform.InverseTransformPoint(CommonScreen.instance.coinsObjectTarget.transform.position);
		return Vector3.zero;
	}

	void Update()
	{
		CoinBlinger blinger = CoinBlinger.instance;
		float now = Time.time;
		switch (phase)
		{
			case Phase.Waiting:
				if (now < nextMove)
					return;
				phase = Phase.Out;
				phaseStart = now;
				break;
			case Phase.Out:
			{
				float t = blinger.coinMoveADuration > 0 ? Mathf.Clamp01((now - phaseStart) / blinger.coinMoveADuration) : 1f;
				xForm.localPosition = Vector3.LerpUnclamped(startPos, endPos, Evaluate(blinger.motionCurveA, t));
				if (t >= 1f)
				{
					phase = Phase.Holding;
					phaseStart = now;
				}
				break;
			}
			case Phase.Holding:
				if (now - phaseStart < blinger.coinMoveBDelay + bMoveDelay)
					return;
				phase = Phase.In;
				phaseStart = now;
				inFrom = xForm.localPosition;
				break;
			case Phase.In:
			{
				float t = blinger.coinMoveBDuration > 0 ? Mathf.Clamp01((now - phaseStart) / blinger.coinMoveBDuration) : 1f;
				xForm.localPosition = Vector3.LerpUnclamped(inFrom, Target(blinger), Evaluate(blinger.motionCurveB, t));
				if (t >= 1f)
					Arrive(blinger);
				break;
			}
		}
	}

	void Arrive(CoinBlinger blinger)
	{
		if (!blinger.soundPlayed)
			blinger.PlaySound();
		if (CommonScreen.instance != null)
			CommonScreen.instance.IncrementCoins(coinValue);
		blinger.activeCoins--;
		gameObject.SetActive(false);
	}
}

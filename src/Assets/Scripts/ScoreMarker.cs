/*
 * Places one leaderboard name marker in a world section. Setup parents it to the section,
 * registers TearDown so the marker is destroyed with the section, and then grounds it.
 */
using UnityEngine;
using UnityEngine.UI;

public class ScoreMarker : MonoBehaviour {
	public LayerMask layerMask;
	public float yBias = 0.25f;
	Text displayText;

	void Awake() {
		displayText = transform.Find("Canvas/UserMarker/Text").GetComponent<Text>();
	}

	public void Setup(WorldSection section, float zPos, string displayName) {
		displayText.text = displayName;
		transform.SetParent(section.transform);
		section.OnTearDown(TearDown);
		transform.position = new Vector3(0, 0, zPos);
		Calc();
	}

	void TearDown() {
		Destroy(gameObject);
	}

	/// <summary>
	/// Drops the marker onto the ground by casting 2000 units down from 1000 above it. If that ray
	/// misses, it stays at y 0 and no line is drawn.
	/// </summary>
	void Calc() {
		var hit = new RaycastHit();
		var hitPoint = transform.position + Vector3.up * 1000.0f;
		var down = Vector3.down;
		bool validHit = Physics.Raycast(hitPoint, down, out hit, 2000.0f, layerMask);
		if (!validHit) {
			return;
		}
		transform.position = hit.point;

		// Draw the line.

		var line = transform.Find("GroundLine").GetComponent<LineRenderer>();
		var lineCenter = transform.position;
		var numPoints = 17;
		var xDiff = 2.0f;
		var rayHeight = 100.0f;
		var rayDist = 200.0f;
		var linePositions = new float[numPoints];
		var linePointsUsed = new bool[numPoints];
		var numPointsUsed = 0;
		for (var i = 0; i < numPoints; ++i) {
			// numPoints / 2 is integer 8, so sample i sits at x offset 2*(8-i): +16 for i=0 and
			// -16 for i=16, centred on the marker.
			var rayPoint = new Vector3(lineCenter.x + xDiff * (numPoints / 2 - i), lineCenter.y + rayHeight, lineCenter.z);
			validHit = Physics.Raycast(rayPoint, down, out hit, rayDist, layerMask);
			if (!validHit) {
				continue;
			}
			// Heights are stored relative to the marker, raised by yBias.
			linePositions[i] = hit.point.y - transform.position.y + yBias;
			linePointsUsed[i] = true;
			numPointsUsed += 1;
		}
		// Samples whose ray missed are skipped, so the line has exactly as many points as hits, in
		// order.
		line.positionCount = numPointsUsed;
		var actualPoints = 0;
		for (var i = 0; i < numPoints; ++i) {
			if (!linePointsUsed[i]) {
				continue;
			}
			line.SetPosition(actualPoints, new Vector3(xDiff * (numPoints / 2 - i), linePositions[i], 0));
			actualPoints += 1;
		}
	}
}

/*
 * Stores a touch ID number on a GameObject; nothing else.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

public class Touchable : MonoBehaviour {
	public int touchID;
}

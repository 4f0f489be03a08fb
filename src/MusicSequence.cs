/*
 * A serializable, ordered list of clips that MusicManager plays back to back.
 */
using UnityEngine;

[System.Serializable]
public class MusicSequence
{
	public AudioClip[] sequence;
}

/*
 * Plays background music, ambient sounds and a transition sound, choosing between fight music and
 * music for all other scenes. Awake makes one AudioSource for each slot of the longest
 * MusicSequence, plus an ambient source and a transition source, and starts loading every
 * referenced clip. Once all clips are loaded and SwitchToScene has set started, Update starts a
 * random sequence whenever no music source is playing, unless StopMusic ran less than 20 s ago.
 * Outside fights it also schedules random ambient clips. SwitchToScene waits for a transition
 * sound started by PlayTransitionSound to end before changing music.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ExtensionMethods;
using UnityEngine;
using UnityEngine.Audio;

public class MusicManager : MonoBehaviour
{
	public MusicSequence[] battleSequences;

	public AudioClip fightIntro;

	public AudioClip gameplayAmbientSounds;

	public AudioMixerGroup musicMixerGroup;

	public MusicSequence[] otherSequences;

	public AudioClip preparationIntro;

	public AudioClip preparationLoop;

	public AudioMixerGroup soundMixerGroup;

	public AudioClip transitionClip;

	public AudioClip[] ambientSounds;
	
	public Vector2 ambientSoundTimeRange;
	private Dictionary<string, AudioClip> allClips;

	private AudioSource ambientSource;

	private bool clipsLoaded;

	private Scene? currentScene;

	private AudioSource[] musicSources;

	private bool started;

	private float stopMusicTime;

	private AudioSource transitionSource;

	public static MusicManager Instance
	{
		get;
		private set;
	}

	internal void Awake()
	{
		MusicManager.Instance = this;
		// Sources are sized to the longest sequence so PlaySequence can give each clip its own
		// source.
		int longestSequence = 0;
		for (int i = 0; i < this.battleSequences.Length; i++)
		{
			longestSequence = Mathf.Max(this.battleSequences[i].sequence.Length, longestSequence);
		}
		for (int j = 0; j < this.otherSequences.Length; j++)
		{
			longestSequence = Mathf.Max(this.otherSequences[j].sequence.Length, longestSequence);
		}
		this.musicSources = new AudioSource[longestSequence];
		for (int k = 0; k < longestSequence; k++)
		{
			this.musicSources[k] = base.gameObject.AddComponent<AudioSource>();
			this.musicSources[k].playOnAwake = false;
			this.musicSources[k].loop = false;
			this.musicSources[k].outputAudioMixerGroup = this.musicMixerGroup;
			this.musicSources[k].priority = 1;
		}
		this.ambientSource = base.gameObject.AddComponent<AudioSource>();
		this.ambientSource.playOnAwake = false;
		this.ambientSource.loop = false;
		this.ambientSource.outputAudioMixerGroup = this.musicMixerGroup;
		this.ambientSource.priority = 1;
		this.ambientSource.clip = this.gameplayAmbientSounds;
		this.transitionSource = base.gameObject.AddComponent<AudioSource>();
		this.transitionSource.playOnAwake = false;
		this.transitionSource.loop = false;
		this.transitionSource.outputAudioMixerGroup = this.soundMixerGroup;
		this.transitionSource.priority = 1;
		this.transitionSource.clip = this.transitionClip;
		this.started = false;
		// Clips are keyed by name, and later clips are added only if the name is new. A shared
		// name among these four fixed clips makes the initializer throw.
		this.allClips = new Dictionary<string, AudioClip>
		{
			{
				this.preparationIntro.name,
				this.preparationIntro
			},
			{
				this.preparationLoop.name,
				this.preparationLoop
			},
			{
				this.fightIntro.name,
				this.fightIntro
			},
			{
				this.transitionClip.name,
				this.transitionClip
			}
		};
		for (int l = 0; l < this.battleSequences.Length; l++)
		{
			foreach (AudioClip audioClip in this.battleSequences[l].sequence)
			{
				if (!this.allClips.ContainsKey(audioClip.name))
				{
					this.allClips.Add(audioClip.name, audioClip);
				}
			}
		}
		for (int m = 0; m < this.otherSequences.Length; m++)
		{
			foreach (AudioClip audioClip2 in this.otherSequences[m].sequence)
			{
				if (!this.allClips.ContainsKey(audioClip2.name))
				{
					this.allClips.Add(audioClip2.name, audioClip2);
				}
			}
		}
		foreach (AudioClip audioClip3 in this.ambientSounds)
		{
			if (!this.allClips.ContainsKey(audioClip3.name))
			{
				this.allClips.Add(audioClip3.name, audioClip3);
			}
		}
		foreach (AudioClip audioClip4 in this.allClips.Values)
		{
			// LoadAudioData only starts loading; Update polls loadState until every clip is
			// loaded.
			audioClip4.LoadAudioData();
		}
		this.clipsLoaded = false;
		this.nextAmbientSoundTime = float.MaxValue;
	}

	internal void Update()
	{
		// Until every clip reports Loaded, Update returns early each frame and plays nothing.
		if (!this.clipsLoaded)
		{
			foreach (AudioClip audioClip in this.allClips.Values)
			{
				if (audioClip.loadState != AudioDataLoadState.Loaded)
				{
					return;
				}
			}
			this.clipsLoaded = true;
		}
		// Nothing starts before the first SwitchToScene, and automatic music resumes only 20 s
		// after StopMusic.
		if (!this.started || Time.time - this.stopMusicTime < 20f)
		{
			return;
		}
		bool anyPlaying = false;
		for (int i = 0; i < this.musicSources.Length; i++)
		{
			if (this.musicSources[i].isPlaying)
			{
				anyPlaying = true;
				break;
			}
		}
		if (!anyPlaying)
		{
			// With no scene yet, the non-fight sequences are used.
			if (this.currentScene != null && this.currentScene.Value == Scene.FIGHT)
			{
				this.PlaySequence(this.battleSequences.RandomElement<MusicSequence>().sequence, 0f);
			}
			else
			{
				this.PlaySequence(this.otherSequences.RandomElement<MusicSequence>().sequence, 0f);
			}
		}
		// nextAmbientSoundTime starts at float.MaxValue, so this branch never runs before
		// SwitchToScene. When the ambient source is idle a random ambient clip plays on it; the next
		// time adds its length and a random gap from ambientSoundTimeRange (x to y).
		if (Time.time > this.nextAmbientSoundTime && this.currentScene != null && this.currentScene.Value != Scene.FIGHT)
		{
			float clipLength = 0f;
			if (!this.ambientSource.isPlaying)
			{
				AudioClip audioClip = this.ambientSounds.RandomElement<AudioClip>();
				this.ambientSource.clip = audioClip;
				this.ambientSource.Play();
				clipLength += audioClip.length;
			}
			// If the ambient source is still busy, clipLength stays 0 and only the next attempt is
			// rescheduled. Example: a 4 s clip with range (10, 20) gives a next time 14–24 s from
			// now.
			this.nextAmbientSoundTime = Time.time + clipLength + UnityEngine.Random.Range(this.ambientSoundTimeRange.x, this.ambientSoundTimeRange.y);
		}
	}

	/// <summary>
	/// Stops every music source, then queues each clip on its own source with cumulative delays.
	/// Example: clips of 3 s and 5 s with delay 2 start at 2 s and 5 s.
	/// </summary>
	private void PlaySequence(AudioClip[] sequence, float delay)
	{
		for (int i = 0; i < this.musicSources.Length; i++)
		{
			this.musicSources[i].Stop();
		}
		for (int j = 0; j < sequence.Length; j++)
		{
			this.musicSources[j].loop = false;
			this.musicSources[j].clip = sequence[j];
			this.musicSources[j].PlayDelayed(delay);
			delay += sequence[j].length;
		}
	}

	public void PlayTransitionSound(Scene newScene)
	{
		// Music stops only when there is no scene yet or the change crosses between fight and
		// non-fight; the transition sound always plays.
		if (this.currentScene == null || (newScene == Scene.FIGHT) != (this.currentScene.Value == Scene.FIGHT))
		{
			this.StopMusic();
		}
		this.transitionSource.Play();
	}

	public void SwitchToScene(Scene newScene)
	{
		base.StartCoroutine(this.SwitchToSceneInternal(newScene));
	}

	private IEnumerator SwitchToSceneInternal(Scene newScene)
	{
		this.started = true;
		// The ambient timer is reset even when the scene category does not change.
		this.nextAmbientSoundTime = Time.time + UnityEngine.Random.Range(this.ambientSoundTimeRange.x, this.ambientSoundTimeRange.y);
		// Same category (both fight or both non-fight): keep the music that is already playing.
		if (this.currentScene != null && (newScene == Scene.FIGHT) == (this.currentScene.Value == Scene.FIGHT))
		{
			yield break;
		}
		while (this.transitionSource.isPlaying)
		{
			yield return new WaitForSeconds(0.1f);
		}
		if (newScene != Scene.FIGHT)
		{
			this.ambientSource.Stop();
			this.ambientSource.clip = this.gameplayAmbientSounds;
			this.ambientSource.Play();
			// The ambient clip plays first, and the music sequence is delayed by its full length.
			this.PlaySequence(this.otherSequences.RandomElement<MusicSequence>().sequence, this.gameplayAmbientSounds.length);
		}
		else
		{
			for (int i = 0; i < this.musicSources.Length; i++)
			{
				this.musicSources[i].Stop();
			}
			// The preparation intro plays on the ambient source, then the looping preparation clip
			// follows on source 0. PlaySequence later clears that loop flag.
			this.ambientSource.clip = this.preparationIntro;
			this.musicSources[0].clip = this.preparationLoop;
			this.musicSources[0].loop = true;
			this.ambientSource.Play();
			this.musicSources[0].PlayDelayed(this.preparationIntro.length);
		}
		// currentScene changes only after the wait above, so until then Update and StartFight
		// still see the old scene.
		this.currentScene = new Scene?(newScene);
		yield break;
	}

	public void StartFight()
	{
		// A null scene is allowed; only a known non-fight scene throws.
		if (this.currentScene != null && this.currentScene.Value != Scene.FIGHT)
		{
			throw new TitanException("Trying to start fight music outside of a fight");
		}
		this.ambientSource.Stop();
		this.ambientSource.clip = this.fightIntro;
		this.ambientSource.Play();
		// The fight sequence starts after the fight intro; PlaySequence also stops the looping
		// preparation music on source 0.
		this.PlaySequence(this.battleSequences.RandomElement<MusicSequence>().sequence, this.fightIntro.length);
	}

	private float nextAmbientSoundTime;

	public void StopMusic()
	{
		this.ambientSource.Stop();
		for (int i = 0; i < this.musicSources.Length; i++)
		{
			this.musicSources[i].Stop();
		}
		// Update uses this time to hold off automatic music for 20 s.
		this.stopMusicTime = Time.time;
	}
}

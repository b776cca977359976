using UnityEngine;
using System.Collections.Generic;
using JSONEncoderDecoder;

public class Collectable : MonoBehaviour, ITransmittable
{
	public Transform body;
	public Transform shadow;
	
	public AnimationClip onDrop;
	public AnimationClip onFallThrough;
	
	public AudioClip onCollectClip;
	public GameObject onCollectEffect;
	/// <summary>
	/// While this is above zero, neither the local collect sound nor the collect effect plays; it
	/// is set to 10 each time an effect is spawned.
	/// </summary>
	public static int canPlayCollect = 0;

	private bool destroyed = false;
	private bool collected = false;
	private bool collectedEffectPlayed = false;
	
	private Player owner;
	private Player predictedOwner;
	private Transform target;

	private Vector3 start;
	private Vector3 destination;

	private float angle;
	private bool dropping;
	
	private int timeToLive;
	private bool limitedTime = false;
	private bool canCollect = true;
	
	private string encodedNetworkID;
	private static int collectableID = 0;
	
	private static World world = null;
	
	void Awake()
	{
		// Reset state for pooled or fresh objects. timeToLive counts fixed steps: at a
		// fixedDeltaTime of 0.02 it is 6 / 0.02 = 300 steps.
		this.collected = false;
		this.destroyed = false;
		this.canCollect = true;
		
		// Set six seconds time to live
		this.timeToLive = (int)(6 * (1.0f / Time.fixedDeltaTime));
		
		// Set world
		Collectable.world = CandyCave.GetWorld ();
		
		// Add animation component to body
		Animation animation = this.body.gameObject.AddComponent<Animation> ();
		animation.AddClip (this.onDrop, "ItemDrop");
		animation.AddClip (this.onFallThrough, "ItemFallThrough");
		animation.clip = this.onDrop;
		animation.wrapMode = WrapMode.Once;
	}
	
	// Network ID related methods
	
	public void GenerateNetworkID()
	{
		// The counter is static and shared by every collectable, so IDs stay distinct for one
		// local network ID, e.g. "c3_0", "c3_1".
		this.encodedNetworkID = "c" + CandyCaveNet.GetNetworkID() + "_" + Collectable.collectableID;
		Collectable.collectableID++;
	}
	
	public string GetEncodedNetworkID()
	{
		return this.encodedNetworkID;
	}
	
	public void SetEncodedNetworkID(string newEncodedNetworkID)
	{
		this.encodedNetworkID = newEncodedNetworkID;
	}
	
	// Encode and decode methods
	
	public Dictionary<string, object> Encode()
	{
		Map encodedMap = new Map()
		{
			{"@", 2},
			{"c", this.canCollect}
		};

		// While dropping, the drop origin and angle are sent instead of the interpolated position.
		// The time to live is only sent once the item rests.
		if (this.dropping)
		{
			encodedMap.Add ("x", this.start.x);
			encodedMap.Add ("y", this.start.y);
			encodedMap.Add ("z", this.start.z);
			encodedMap.Add ("a", this.angle);
		}
		else
		{
			encodedMap.Add ("x", this.transform.position.x);
			encodedMap.Add ("y", this.transform.position.y);
			encodedMap.Add ("z", this.transform.position.z);

			if (this.limitedTime)
			{
				encodedMap.Add ("t", this.timeToLive);
			}
		}

		if (this.owner != null)
		{
			encodedMap.Add ("o", this.owner.networkID);
		}

		return encodedMap;
	}
	
	/// <summary>
	/// Once collected, further updates are ignored so the owner and absorb progress cannot be
	/// reassigned. "c" must be present; Encode always writes it.
	/// </summary>
	public void Decode(Dictionary<string, object> data)
	{
		if (!this.collected)
		{
			if (data.ContainsKey("t"))
			{
				this.timeToLive = (int)data["t"];
				this.limitedTime = true;
			}

			if (data.ContainsKey("o"))
			{
				this.owner = CandyCave.LookupPlayer((int)data["o"]);
				
				if (this.owner != null)
				{
					// If the authority confirms the local prediction, absorb progress is kept but
					// pulled back to 0.2, leaving 0.1 seconds before the 0.3 destroy threshold.
					// Otherwise the absorb restarts from zero.
					if(this.predictedOwner != null && owner.networkID == predictedOwner.networkID)
					{
						if(this.t >= 0.3f)
						{
							this.t = 0.2f;
						}
					}
					else
					{
						this.t = 0.0f;
					}
					
					this.collected = true;
					this.target = this.owner.gameObject.transform;
				}
			}
			
			this.canCollect = (bool)data["c"];
		}
	}
	
	/// <summary>
	/// t goes back to 0 so Update lerps start to destination over one second. With no ground under
	/// the destination, the item plays the fall-through clip and can no longer be collected.
	/// </summary>
	public void SetDestination(Vector3 direction, float distance)
	{
		this.start = this.transform.position;

		this.destination = this.start + direction.normalized * distance;
		RaycastHit info = world.GetInfoAtPoint (this.destination);

		if (info.collider == null) {
			this.body.animation.clip = this.onFallThrough;
			this.canCollect = false;
			this.shadow.renderer.enabled = false;
		}

		// Heading in radians on the XZ plane.
		this.angle = Mathf.Atan2 (direction.z, direction.x);
		this.t = 0.0f;
		this.body.gameObject.animation.Play ();
		this.dropping = true;
		this.limitedTime = true;
	}
	
	// Public methods
	
	void Update()
	{
		// Call retract
		if (!this.destroyed && this.transform != null)
		{
			if(this.canCollect)
			{
				if(this.collected)
				{
					// Move our collect object towards target's position and hide it inside of them to give it an absorbed look.
					this.transform.position = Vector3.Lerp(this.transform.position, this.target.position, t);
					// t drives both the pull toward the target and the body's rise, so at 0.3 the
					// body sits 0.3 units up.
					this.body.localPosition = new Vector3(0.0f, t, 0.0f);
					
					// Ensure collectable has traveled enough distance before disposing of it.
					if(this.t >= 0.3f)
					{
						this.CallDestroyActor();
					}
					else
					{
						// Increase distance percentage 
						this.t += 1.0f * Time.deltaTime;

						// Ensure we run the effect, before we destroy the actor
						if(!this.collectedEffectPlayed && this.t >= 0.19f && this.onCollectEffect != null)
						{
							this.collectedEffectPlayed = true;

							// Play audio clip using main player object
							if(this.owner == CandyCave.mainPlayer){
								// Cycles the sound index through 1..5, giving collect_01 to
								// collect_05.
								if(CandyCave.candySound > 5){
									CandyCave.candySound = 1;
								}

								if(Collectable.canPlayCollect <= 0){
									CandyCave.PlayAudio("collect_0" + (CandyCave.candySound++) + "_Sound");
								}
							}

							// Safeguard prevents too many sounds from playing at once. This helps prvent possible deafness
							if(Collectable.canPlayCollect <= 0)
							{
								Instantiate (this.onCollectEffect, this.body.transform.position, Quaternion.identity);
								Collectable.canPlayCollect = 10; // safeguard
							}
						}
					}
				}
				else if(this.predictedOwner != null)
				{
					// Display predicted path of coin
					this.transform.position = Vector3.Lerp(this.transform.position, this.target.position, this.pt);
					
					this.t += 1.0f * Time.deltaTime;
					// The predicted pull shrinks per frame, not per second: from 0.09 it reaches
					// zero after 45 frames.
					this.pt -= 0.002f;
					
					if(this.pt <= 0.0f)
					{
						this.pt = 0.0f;
					}
				}
				else
				{
					if(this.t < 1.0f)
					{
						this.t += 1.0f * Time.deltaTime;
						this.transform.position = Vector3.Lerp(this.start, this.destination, this.t);
					}

					this.body.Rotate(0.0f, 100.0f * Time.deltaTime, 0.0f);

					if(!this.body.gameObject.animation.isPlaying)
					{
						this.dropping = false;
					
						// Bob offset is (1 + sin) * 0.1, ranging 0 to 0.2 above the root.
						this.body.position = new Vector3(this.body.position.x, 
				                                         (1.0f + Mathf.Sin(Time.time * 2.0f)) * 0.1f + this.transform.position.y, 
				                                         this.body.position.z);
					}
				}
			}
			else
			{
				if(this.t < 1.0f)
				{
					this.t += 1.0f * Time.deltaTime;
					this.transform.position = Vector3.Lerp(this.start, this.destination, this.t);
				}

				this.body.Rotate(0.0f, 100.0f * Time.deltaTime, 0.0f);
				
				// When we hit the ground, turn off renderers, but don't destroy it so client doesn't know that the bonus item hit the ground in the
				// cases where a client has lag, and didn't see it hit the ground.
				if(!this.body.gameObject.animation.isPlaying)
				{
					this.dropping = false;

					this.body.renderer.enabled = false;
					this.shadow.renderer.enabled = false;
				}
			}
		}
	}

	void FixedUpdate()
	{
		// Destroy actor automatically at timeout
		if (this.limitedTime) {
			// Counts fixed steps, so it is independent of frame rate.
			this.timeToLive--;
			if(timeToLive <= 0){
				this.CallDestroyActor();
			}
		}
	}

	/// <summary>
	/// t starts at 1 so no drop lerp runs until SetDestination resets it.
	/// </summary>
	private float t = 1.0f;
	private float pt = 1.0f;
	
	public void CallDestroyActor()
	{
		if(this.canCollect)
		{
			// A local player's absorbed item waits until the absorb reaches 0.3; items owned by
			// others are removed at once. owner is non-null whenever collected is true.
			if(!this.collected || (this.owner.networkID != CandyCave.mainPlayer.networkID || this.t >= 0.3f))
			{
				// The destroyed flag limits credit to one award, and only the local owner earns
				// it.
				if(!this.destroyed && this.collected && (this.owner.networkID == CandyCave.mainPlayer.networkID))
				{
					// Ensure remote collectables don't give player credits more than once.
					CandyCave.EarnCandy(1);
				}
				
				this.destroyed = true;
				
				// Make collectible faze out of world
				Collectable.world.DestroyActor(this);
			}
		}
		else
		{
			if(!this.destroyed)
			{
				this.destroyed = true;

				// Remove game object from world
				Collectable.world.DestroyActor(this);
			}
		}
	}
	
	/// <summary>
	/// Destroys the GameObject directly, bypassing the world's actor removal.
	/// </summary>
	public void RemoveSelf()
	{
		Destroy(this.gameObject);
	}

	void OnTriggerEnter(Collider c)
	{
		if(c.gameObject.CompareTag("Collectable"))
		{
			CandyCave.Log ("candy!");
		}
	}
	
	void OnTriggerStay(Collider other)
	{
		// Pickup is only possible after the drop animation ends. Player-tagged objects must carry
		// a Player component.
		if(this.canCollect && !this.collected && !this.body.gameObject.animation.isPlaying && other.gameObject.CompareTag("Player"))
		{
			Player player = other.gameObject.GetComponent<Player>();

			// Don't allow dead or defeated players to collect items
			if(!player.IsDead())
			{
				// If player has collected it, they are the owner
				if(CandyCave.IsAuthority())
				{
					// Begin absorbing effect - The duration is 0.3 seconds
					this.t = 0.0f; // traveled
					
					this.collected = true;
					this.target = other.gameObject.transform;
					this.owner = player;
					
					// Publish collected object to all clients
					CandyCave.DoPublishUpdate();
					
					// Destroy collider
					if(this.collider != null)
					{
						// Removing the collider stops further trigger callbacks for this item.
						Destroy(this.collider);
					}
				}  
				// If owner, predict it
				else if(player == CandyCave.mainPlayer)
				{
					// Non-authority clients only predict for their own player; the authority's
					// update decides the real owner.
					this.predictedOwner = player;
					this.target = other.gameObject.transform;
					this.pt = 0.09f;
				}
			}
		}
	}
}

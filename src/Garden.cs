using UnityEngine; 
using System.Collections;
using System.Collections.Generic;

public class Garden : MonoBehaviour {

	CandyCaveNet CCNet;

	public GameObject PlayerPrefab;

	public Player MainPlayer;

	public static Garden instance;

	bool broadcastingPresence = false;

	World world;

    public bool searching = true;

    public int authority = 0; // networkID of authority;

    public int _localAuthority = 0;

    public bool isAuthority = false;

	public float timeSinceAuthority = 0;

	public int seed;

	public bool doPublishUpdate = false;


	/// <summary>
	/// Maps a level to the network id of its local authority. LAUTH_NOAUTH marks a level with no
	/// authority.
	/// </summary>
	Dictionary<int,int> localAuthorities; // <level, id>

	public bool isLocalAuthority = false;

	public float timeSinceLocalAuthority = 0;


	public GameObject UIScripts;

	/// <summary>
	/// Holds the last reported position for each peer id.
	/// </summary>
	Dictionary<int, Vector3> PlayerJumpPositions;

    void Awake() {
        CCNet = CandyCaveNet.instance;
    }

    IEnumerator Start() {
		instance = this;

        // Reset player list.
        CandyCave.ClearPlayerList();

        // Player jump position list.
        PlayerJumpPositions = new Dictionary<int, Vector3>();

        // Start background music.
        MusicController.FadeMusicIn("inGameMusic");

        // Wait a frame because of realtime seed.
        yield return null;

		// Authority setup.
        int me = CCNet.networkID;
		int highestAuthority = me;
		bool authorityFound = false;
		int highestLocalAuthority = -1;

		localAuthorities = new Dictionary<int, int>();

        // Seed setup.
        seed = (int) ((Time.realtimeSinceStartup + Time.deltaTime)*me/1000);
        CandyCave.Log("My seed:" + seed);

		CandyCave.ResetStats ();

		// Handle log-in specific stuffs.
		searching = true;

		Map lastKnownWorldMessage = null;
		int lastKnownWorldLevel = -1;

        CCNet.Subscribe("presence", delegate (Dictionary<string, object> message) {
            // Check seeds. Seed 0 is reserved for "UNKNOWN" seed...

            int fromuid = (int) message["id"];
			int pseed = (int) message["seed"];
            int incomingAuth = (int) message["localAuthority"];
            int fromLvl = (int)message["level"];
			// Only the search phase picks a global authority. Among peers that have no authority
			// or point at me, the highest id at least as high as the current best is taken, along
			// with its seed. A peer that names itself as authority ends the search and is adopted
			// outright. For example, with me = 5 and peers 3 and 9 both unassigned, 9 wins and its
			// seed is used.
			if(fromuid != me && !authorityFound) {
                    int pAuthority = (int) message["authority"];
					if(pAuthority == 0 || pAuthority == me) {
						if(fromuid >= highestAuthority && pseed != 0) {
							highestAuthority = fromuid;
							seed = pseed;
							CandyCave.Log("new highestAuthority");
							CandyCave.Log(seed);
						}
					}
					else if (pAuthority == fromuid) {
						highestAuthority = pAuthority;
						authorityFound = true;
						seed = pseed;
						CandyCave.Log("found authority");
					}
			}

			if(fromuid != me) {
                // The world is still null during the search window, so GetLevelAuthority returns
                // LAUTH_NOAUTH here. Any positive local authority a peer reports is therefore
                // recorded, and for a given level the last id reported wins.
                int existingAuth = GetLevelAuthority(fromLvl);
                if (incomingAuth != existingAuth && existingAuth < incomingAuth)
                {
                    CandyCave.Log("Local auth for level:" + fromLvl + " is:" + incomingAuth);
                    SetLocalAuthority(fromLvl, incomingAuth);
                }
			}
				
			if (!PlayerJumpPositions.ContainsKey(fromuid)) {
				PlayerJumpPositions.Add (fromuid, new Vector3 ((float)message ["x"], (float)message ["y"], (float)message ["z"]));
			} else {
				PlayerJumpPositions [fromuid] = new Vector3 ((float)message ["x"], (float)message ["y"], (float)message ["z"]);
			}
            
        });

		// Level authority calculation.
		CCNet.Subscribe("world", delegate(Dictionary<string,object> message) {
			int fromuid = (int) message["id"];
			int lvl = (int) message["level"];
            int levelAuth = -1;
			int authUid = -1;
            // Finds the highest level that has a nonzero local authority. Only world messages from
            // that level's authority are kept, and a later message replaces an earlier one.
            foreach (KeyValuePair<int, int> authority_pair in localAuthorities)
            {
                if (authority_pair.Value > LAUTH_NOAUTH && authority_pair.Key >= 0 && authority_pair.Key > levelAuth)
                {
                    levelAuth = authority_pair.Key;
                    authUid = authority_pair.Value;
                }
            }
            if (levelAuth > -1 && authUid > -1 && lvl == levelAuth && fromuid == authUid)
            {
                lastKnownWorldMessage = (Map) message;
                lastKnownWorldLevel = levelAuth;
            }
        });

        StartBroadcastingPresence();

        // Presence is sent every 0.5 s, so 2.1 s collects about four rounds from each peer before
        // the choice is made.
        yield return new WaitForSeconds(2.1f);

        // The search handlers are removed here so the live handlers subscribed below replace them.
        CCNet.Unsubscribe("presence");
		CCNet.Unsubscribe("world");

		searching = false;

		// If no higher peer was seen, this client is the global authority.
		if(highestAuthority == me) {
            authority = me;
            isAuthority = true;
        }
        else {
            authority = highestAuthority;
            isAuthority = false;
        }

        // Determine local authority.

        int nextHighestLevel = -1;
        foreach (KeyValuePair<int, int> authority_pair in localAuthorities)
        {
            if (authority_pair.Value > LAUTH_NOAUTH && authority_pair.Key >= 0 && authority_pair.Key > nextHighestLevel)
            {
                nextHighestLevel = authority_pair.Key;
            }
        }
		CandyCave.Log("nextHighestLevel: " + nextHighestLevel);

        // If there is an existing local authority we join that.
		if (nextHighestLevel >= 0) {
			if (nextHighestLevel == 0) {
				nextHighestLevel = 1;
			}
			highestLocalAuthority = localAuthorities [nextHighestLevel];
		}
		// Otherwise, we create a new local authority at the highest checkpoint we know about.
        else {
            highestLocalAuthority = me;
            nextHighestLevel = CandyCave.GetCheckpoint();

            // We want to skip checkpoint 0.
            if (nextHighestLevel == 0) {
                nextHighestLevel = 1;
            }
        }

        SetLocalAuthority(nextHighestLevel, highestLocalAuthority);
		isLocalAuthority = highestLocalAuthority == CCNet.networkID;
		CandyCave.Log("Highest local authority:" + highestLocalAuthority);
       
        // This is set after the search, so a client that adopted a peer's seed generates the same
        // world as that peer.
        Random.seed = seed;

        // Let the game know whether we're the local authority or not.
        CandyCave.SetAuthority(isLocalAuthority);
        
        world = GetComponent<World>();
        world.Generate(seed, nextHighestLevel);


        CandyCave.LevelUp(world.level);

        // Finally, if I am not the authority, let me know what the current world and my init positions are.
        if (!isLocalAuthority && lastKnownWorldLevel >= 0 && lastKnownWorldMessage != null) {
            if (lastKnownWorldLevel == 0) {
                lastKnownWorldLevel = 1;
            }

            // A snapshot is applied only if it belongs to the level this client actually joined.
            if (lastKnownWorldLevel == nextHighestLevel) {
                world.UpdateActors(lastKnownWorldMessage);
            }
        }

        // If I'm not the absolute authority, I need to jump to that player's position.
        if (!isAuthority) {
            // Puts this client near the local authority's last reported position so it starts
            // among that level's players.
            int localAuthority = GetLocalAuthority();
            if (PlayerJumpPositions.ContainsKey(localAuthority))
            {
                MainPlayer.JumpTo(PlayerJumpPositions[localAuthority]);
            }
        }

        // Now good to be added to the presence list.
        yield return new WaitForSeconds(0.1f);

        // Add ourselves to the player list. We may be overwritten later on by presence if its local auth update loops around.
        CandyCave.AddPlayer(CCNet.networkID, MainPlayer);
        CandyCave.SetMainPlayer(MainPlayer);

        // Subscribe to future events. First presence events.
        CCNet.Subscribe("presence", delegate (Dictionary<string, object> message) {
            int fromuid = (int) message["id"];
            int fromAuth = (int) message["authority"];
            int fromLocalAuth = (int) message["localAuthority"];
            int fromSeed = (int) message["seed"];
            int fromLvl = (int) message["level"];

            // Don't accept (discard) presence messages until after we get there.
            if(fromuid != me && seed == fromSeed && fromLvl > 0) {
                // Update global authority.
                if (fromAuth != authority) {
                    if (isAuthority) {
                        // If we are both authorities and they beat us, resign as authority.
                        // This is possible if my seed was off from theirs, but we're both within tolerance range
                        // of each other. Then we will both believe we are authority until seeing each other's
                        // presence message.
                        if(authority < fromAuth) {
                            if(seed == fromSeed) {
                                isAuthority = false;
                                authority = fromAuth;
                            }
                            else {
                                CandyCave.Log("Dagnabbit!");
                            }
                        }
                    }
                }

                // Update time since global authority packet for replacements if authority disconnect.
                if (fromuid == authority && !isAuthority) {
                    // When an authority names another peer as its authority, that chain is
                    // followed. If the chain ends in 0, this client becomes the authority, so that
                    // a fully disconnected authority can be replaced.
                    if (fromAuth != fromuid) {
                        // If the authority is somebody else's authority (transitive authority)
                        // set my authority to that transitive authority. That way my authority eventually
                        // gets down to 0 and I can pick a new authority if mine totally disconnects.
                        if (fromAuth == 0) {
                            authority = CCNet.networkID;
                            isAuthority = true;
                        }
                        else {
                            authority = fromAuth;
                            if (authority == me) {
                                isAuthority = true;
                            }
                        }
                    }
                    timeSinceAuthority = 0f;
                }

                // Local authority handling.
                int localAuthority = GetLocalAuthority();
                // On a shared level the higher local authority id wins, so peers converge on the
                // same owner.
                if (fromLvl == world.level) {
					// If incoming local auth is higher than mine, take the reins.
                    if (fromLocalAuth != localAuthority && fromLocalAuth > localAuthority) {
                        localAuthority = fromLocalAuth;
                        SetLocalAuthority(fromLvl, localAuthority);
                    }
                }
                else {
                    // Resolve local authority (careful about transitivity).
                    int authOfPresenceAuthority = GetLevelAuthority(fromLvl); // I'll track them too if they have local authority.

					// This client never records itself as another level's authority from someone
					// else's presence.
					if (fromLocalAuth != authOfPresenceAuthority && fromLocalAuth != me) {
                        authOfPresenceAuthority = fromLocalAuth; // take the new auth id. 
                        SetLocalAuthority(fromLvl, authOfPresenceAuthority);
                    }
                }

                // local level authority refresh.
                if (fromuid == localAuthority) {
                    if (fromLvl != world.level) { 
                    // You need to refresh your authority time if you're a local authority
                    // at another level to keep in control over your other local levels.
                    // Otherwise you could become disconnected from their interest.
                    // ex: We are both local authorities for L3 but somehow I got L2 as well.
                    // you disconnect from L2 which you don't know I have, I still have L2's people.
                    // If I lose track of one of my other local authorities and I become the next highest (3)
                    // then I ignore their presence packets, they will never have a chance to pick up all of L3 people
                    // since they don't know about me (the next highest).
                        SetLocalAuthority(fromLvl, CCNet.networkID);
                    }
                    
                    timeSinceLocalAuthority = 0f;
                }

				// if you are in my level and I don't recognize you, add you to my list of players!
                if(!CandyCave.HasPlayer(fromuid) && fromLvl == world.level) {
					GameObject playerObject = (GameObject) Instantiate(
						PlayerPrefab,
						new Vector3((float) message["x"], (float) message["y"], (float) message["z"]),
						Quaternion.identity
					);

					Player player = playerObject.GetComponent<Player>();
					player.Init(fromuid, message);

					CandyCave.AddPlayer(fromuid, player);
				}
                // auth rebalancing prune packet logic
                // if you are not in my level and I track you, remove you.
                else if (fromLvl != world.level) {
					CandyCave.RemovePlayer(fromuid);
				}

				// Update player jump position.
				if(!PlayerJumpPositions.ContainsKey(fromuid)) {
					PlayerJumpPositions.Add(fromuid, new Vector3((float) message["x"],(float) message["y"],(float) message["z"]));
				}else {
					PlayerJumpPositions[fromuid] = new Vector3((float) message["x"], (float) message["y"], (float) message["z"]);
				}
            }
        });

        // Handle levelups (portal events).
        CCNet.Subscribe("levelup", delegate (Dictionary<string, object> message) {
            int fromuid = (int) message["id"];
			int fromLvl = (int) message["level"];
            if (fromuid != me) {
                // Update my authorities times in case I'm a local auth elsewhere.
                if (fromLvl == world.level && fromuid == GetLocalAuthority()) { 
                //on level up, kinda like presence update of localAuth for the fromLvl level
                    timeSinceLocalAuthority = 0f;
                    SetLocalAuthority(fromLvl, CCNet.networkID);
                    PublishPresence(); // Let everybody know about the improved authority!
                }
                //if there is a player at this level remove them because they are about to move to another level.
                //if im the authority I publish presence and will add them back in with the update from that ^
                //otherwise, save memory.
                if (fromLvl == world.level) {
                    CandyCave.RemovePlayer(fromuid);
                }
            }
        });

        // Handle attacking.
        CCNet.Subscribe("attack", delegate (Dictionary<string, object> message) {
            int fromLvl = (int) message["level"];
			
			// Only the local authority of the attacked level applies damage, so each hit is
			// applied once.
			if(fromLvl == world.level && isLocalAuthority) {
				int attacker = (int) message["attacker"];
				string eid = (string) message["eid"];
				float amount = (float) message["amount"];

				Player attackingPlayer = CandyCave.LookupPlayer(attacker);
				Enemy enemy = world.GetEnemy(eid);
				if(enemy != null) {
					WeaponType type = WeaponType.NoWeapon;
					if(message.ContainsKey ("type")) {
						type = (WeaponType)(int)message["type"];
					}
					switch(type) {
					case WeaponType.Staff:
						// Bonus effects!
						if (attackingPlayer == null) {
							// Not known here yet: there is no position to sweep from, so only the target is hit.
							enemy.TakeDamage (amount, attackingPlayer);
							break;
						}

						float range = (float)message["range"];
						Collider[] colliders = Physics.OverlapSphere (attackingPlayer.GetPosition (), range);
						bool stunned = false;
						ElementType staffElement = (ElementType)(int)message ["element"];
						float staffChance = (float)message ["chance"];
						float staffDuration = (float)message ["duration"];
						for (int i = 0; i < colliders.Length; i++) {
							var target = colliders [i].gameObject;

							if (target.CompareTag ("Enemy")) {
								var enemyComp = target.GetComponent<Enemy> ();
								// Range check.

								Vector3 toEnemy = enemyComp.GetPosition () - attackingPlayer.body.transform.position;
								float angle = Vector3.Angle (attackingPlayer.body.transform.forward, toEnemy);
								// Only enemies inside the cone in front of the player are hit.
								if (angle < 45f) {
									enemyComp.TakeDamage (amount, attackingPlayer);

									// Allow effect rolls if not returning early on damage.
									if (staffElement != ElementType.None) {
										// Random.value lies in [0, 1], so a chance of 0.25 stuns
										// about a quarter of the enemies hit.
										float chanceRoll = Random.value;
										if (chanceRoll < staffChance && staffElement == ElementType.Frost) {
											enemyComp.Stun (staffDuration, attackingPlayer);
											stunned = true;
										}
									}
								}
							}
						}
						if (stunned) {
							CandyCave.PlayAudio ("freezeSound", attackingPlayer.GetPosition ());
						}
						break;
					case WeaponType.Wand:
						// Bonus effects!
						enemy.TakeDamage(amount, attackingPlayer);

						// Allow effect rolls if not returning early on damage.

						ElementType wandElement = (ElementType)(int)message ["element"];
						if (wandElement != ElementType.None) {
							float chance = (float)message ["chance"];
							float duration = (float)message ["duration"];
							float chanceRoll = Random.value;
							if (chanceRoll < chance) {
								if (wandElement == ElementType.Frost) {
									enemy.Stun (duration, attackingPlayer);
									CandyCave.PlayAudio ("freezeSound", (attackingPlayer != null) ? attackingPlayer.GetPosition () : enemy.GetPosition ());
								}
							}
						}
						break;
					case WeaponType.Sword:
						// Bonus effects!
						enemy.TakeDamage(amount, attackingPlayer);

						// Allow effect rolls if not returning early on damage.

						ElementType swordElement = (ElementType)(int)message ["element"];
						if (swordElement != ElementType.None) {
							float chance = (float)message ["chance"];
							float duration = (float)message ["duration"];
                            CandyCave.Log(chance);
							float chanceRoll = Random.value;//0 to 1 float value
                            if (chanceRoll < chance) {
								if (swordElement == ElementType.Frost) {
									enemy.Stun (duration, attackingPlayer);
									CandyCave.PlayAudio ("freezeSound", (attackingPlayer != null) ? attackingPlayer.GetPosition () : enemy.GetPosition ());
								}
							}
						}
						break;
					default:
						// Normal attacks.
						enemy.TakeDamage(amount, attackingPlayer);
						break;
					}
				}
			}
        });

        // Handle stunning (avoids actor fix order violations).
        CCNet.Subscribe("stun", delegate (Dictionary<string, object> message) {
            int fromLvl = (int) message["level"];

            if (fromLvl == world.level && isLocalAuthority) {
				int attacker = (int) message["attacker"];
				string eid = (string) message["eid"];
				float duration = (float)message["duration"];

				Player attackingPlayer = CandyCave.LookupPlayer(attacker);
				Enemy enemy = world.GetEnemy (eid);
				if (enemy != null) {
					// Only hostile enemies can be stunned.
					if (enemy.GetStats ().isHostile) {
						enemy.Stun (duration, attackingPlayer);
					}
                }
            }
        });

        // Handle exploding
        CCNet.Subscribe("explosion", delegate (Dictionary<string, object> message) {
			int fromLvl = (int)message["level"];

			if (fromLvl == world.level) {
				float x = (float)message ["x"];
				float y = (float)message ["y"];
				float z = (float)message ["z"];
				string itemName = (string)message ["item"];
				Vector3 position = new Vector3 (x, y, z);
				AOEType type = (AOEType)(int)message ["type"];

				InventoryItemDescription itemDesc = InventoryItemDescription.Lookup (itemName);

				// Only the authority applies damage or spawns projectiles, while sound and effect
				// play on every client on the level.
				if (CandyCave.IsAuthority ()) {
					switch (type) {
						case AOEType.Explosion:
							float range = itemDesc.range;
							float attack = itemDesc.attack;
							Collider[] colliders = Physics.OverlapSphere(position, range);
							for (int i = 0; i < colliders.Length; i++) {
								var target = colliders [i].gameObject;

								if (target.CompareTag ("Enemy")) {
									var enemy = target.GetComponent<Enemy> ();
									enemy.TakeDamage(attack);
								}
							}
							break;
						case AOEType.Projectile:
							for (int xOffset = 0; xOffset < 3; xOffset++) {
								// Offsets of -100, 0 and 100 on each axis make a 3x3 grid. The
								// centre cell equals the position and is skipped, so 8 projectiles
								// are spawned. The target swaps the axes: offsetz goes on x and
								// offsetx goes on z.
								float offsetx = (xOffset - 1)*100;

								for (int zOffset = 0; zOffset < 3; zOffset++) {

									float offsetz = (zOffset - 1)*100;

									float offsetx_pos, offsetz_pos;
									offsetx_pos = offsetz_pos = 0;

									// Only the four straight-line shots start off the centre, 0.75
									// units toward their target. For example, xOffset 2 and
									// zOffset 1 target z + 100 and start at z + 0.75. The diagonal
									// shots start at the position itself.
									if ((zOffset - 1 == 0) || (xOffset - 1 == 0)) {
										offsetx_pos = offsetz / 100f * 0.75f;
										offsetz_pos = offsetx / 100f * 0.75f;
									}

									float attackValue = itemDesc.attack;

									// For item SA4 the damage value comes from its duration field.
									if (itemName.Equals("SA4")) {
										attackValue = (float) itemDesc.duration;
									}

									Vector3 targetLocation = new Vector3(x + offsetz, y, z + offsetx);

									if (targetLocation != position) {
										CandyCave.world.SpawnProjectile (position + new Vector3(offsetx_pos, 0, offsetz_pos), targetLocation, 0.0f, attackValue, null, itemDesc.projectileName);
									}
								}
							}
							break;
						default:
							break;
					}
				}

				// Assuming the attack is an AOE attack, this should be fine to do concurrently.
				if (itemDesc.soundName != null) {
					CandyCave.PlayAudio (itemDesc.soundName, position);
				}

				if (itemDesc.effectName != null) {
					CandyCave.Instantiate (itemDesc.effectName, position, Quaternion.identity);
				}
			}
        });

        CCNet.Subscribe("kill", delegate (Dictionary<string, object> message) {
            int attacker = (int)message["attacker"];

            if (attacker == me) {
                CandyCave.AddToEnemyDefeatedStat(1);
            }
        });

		CCNet.Subscribe("AOE", delegate(Dictionary<string,object> message) {
			int fromLvl = (int)message["level"];

			if (fromLvl == CandyCave.world.level) {
				string itemName = (string)message ["item"];
				InventoryItemDescription itemDesc = InventoryItemDescription.Lookup (itemName);
				var x = (float)message ["x"];
				var y = (float)message ["y"];
				var z = (float)message ["z"];
				Vector3 position = new Vector3 (x, y, z);
				AOEType type = (AOEType)(int)message ["type"];

				Collider[] colliders = Physics.OverlapSphere (position, itemDesc.range);
				for (int i = 0; i < colliders.Length; i++) {
					var target = colliders [i].gameObject;

					if (target.CompareTag ("Player")) {
						var player = target.GetComponent<Player> ();

						switch (type) {
						case AOEType.Heal:
							player.GainHealth (itemDesc.health);
							break;
						default:
							break;
						}
					}
				}

				if (itemDesc.soundName != null) {
					CandyCave.PlayAudio (itemDesc.soundName, position);
				}

				if (itemDesc.effectName != null) {
					CandyCave.Instantiate (itemDesc.effectName, position, Quaternion.identity);
				}
			}
        });

        // Handle stealing.
        CCNet.Subscribe("stealresponse", delegate (Dictionary<string, object> message) {
			string eid = (string)message ["eid"];

            Ghost stealer = (Ghost) world.enemyLookup[eid];

			if (CandyCave.IsAuthority ()) {
				string type = (string)message ["item"];
				float x = (float)message ["x"];
				float y = (float)message ["y"];
				float z = (float)message ["z"];
				var d = (Dictionary<string, object>)message ["d"];
				int uid = (int)message ["pid"];

				// If the ghost is missing or dead, the item is dropped at the given position for
				// the original owner.
				if (stealer == null || stealer.IsDead()) {
					world.SpawnItem (new Vector3 (x, y, z), type, d, uid);
				} else {
					var item = new InventoryItem (type);
					item.Decode (d);
					stealer.SetStolenItem (item);
				}
			}
			if (stealer != null && stealer.HasStolenItem()) {
				CandyCave.PlayAudio (stealer.OnStealSound, stealer.GetPosition ());
			}
        });

        // Handle item drops.
        CCNet.Subscribe("drop", delegate (Dictionary<string, object> message) {
			if (CandyCave.IsAuthority ()) {
				var type = (string)message ["item"];
				float x = (float)message ["x"];
				float y = (float)message ["y"];
				float z = (float)message ["z"];
				var d = (Dictionary<string,object>) message["d"];
				int uid = (int)message ["id"];

				world.SpawnItem (new Vector3 (x, y, z), type, d, uid);
			}
        });

        // Handle obj toggling.
        CCNet.Subscribe("toggle", delegate(Dictionary<string,object> message) {
			if (CandyCave.IsAuthority ()) {
				int fromLvl = (int)message ["level"];

				if (fromLvl == world.level) {
					string switchId = (string)message ["sid"];
					Switch s = CandyCave.world.GetActor<Switch>(switchId);

					s.Engage();
				}
			}
        });

		// Handle block pushes.
		CCNet.Subscribe("push", delegate(Dictionary<string,object> message) {
			if (CandyCave.IsAuthority ()) {
				int fromLvl = (int)message ["level"];

				if (fromLvl == world.level) {
					var x = (float)message ["x"];
					var y = (float)message ["y"];
					var z = (float)message ["z"];
					string bid = (string)message ["bid"];
					Block b = CandyCave.world.GetActor<Block>(bid);

					b.Push(new Vector3(x, y, z));
				}
			}
        });

        // Handle lock push opening.
		CCNet.Subscribe("openlock", delegate(Dictionary<string,object> message) {
			if (CandyCave.IsAuthority ()) {
				int fromLvl = (int)message ["level"];

				if (fromLvl == world.level) {
					string gid = (string)message ["gid"];
					LockedGate lg = world.GetActor<LockedGate>(gid);

					lg.Open();
				}
			}
        });

		// Handle spawns.
		CCNet.Subscribe("spawn", delegate(Dictionary<string,object> message) {
			if (CandyCave.IsAuthority ()) {
				int fromLvl = (int)message ["level"];

				if (fromLvl == world.level) {
					string name = (string)message ["name"];
					float x = (float)message ["x"];
					float y = (float)message ["y"];
					float z = (float)message ["z"];
					float range = (float)message["r"];
					world.SpawnEnemy (new Vector3 (x, y, z), name, null, true, range);
				}
			}
        });

        // Handle pickups.
        CCNet.Subscribe("pickup", delegate(Dictionary<string,object> message) {
			if (CandyCave.IsAuthority ()) {
				string iid = (string)message ["iid"];
				int playerUid = (int)message ["player"];
				int fromLvl = (int)message ["level"];

				if (fromLvl == world.level) {
					Player p = CandyCave.LookupPlayer(playerUid);
					InventoryItemObject iio = CandyCave.world.GetActor<InventoryItemObject> (iid);
					if (p != null && iio != null) {
						iio.AttemptToAwardTo (p);
					}
				}
			}
        });

        // world update msg

        CCNet.Subscribe("world", delegate(Dictionary<string,object> message) {
            int fromuid = (int) message["id"];
            int fromLvl = (int) message["level"];

			// Refresh authority times and apply the local authority's world state for our level.

			if(fromuid == GetLocalAuthority() && !isLocalAuthority && fromLvl == world.level) {
                timeSinceLocalAuthority = 0f;
                world.UpdateActors(message);
            }

        });

        // Handle disconnect.
        CCNet.Subscribe("disconnect", delegate (Dictionary<string, object> message) {
            int fromuid = (int) message["id"];

            // The departing peer's authority hint is followed the same way presence does: 0 makes
            // this client the authority.
            if (CandyCave.HasPlayer(fromuid) && fromuid != MainPlayer.networkID) {
                int pAuthority = (int)message["authority"];

				if (fromuid == authority) {
					if (pAuthority == 0) {
						isAuthority = true;
						authority = CCNet.networkID;
					} else {
						if (pAuthority == CCNet.networkID) {
							isAuthority = true;
						}
						authority = pAuthority;
					}
				}

                // Handle local authority disconnect.
                if (fromuid == GetLocalAuthority()) {
					// This client takes over the level if its local authority disconnected.
					SetLocalAuthority(world.level, CCNet.networkID);
				}

                // Remove player.

				CandyCave.RemovePlayer(fromuid);
			}

            // Remove player jump position.
            if (PlayerJumpPositions.ContainsKey(fromuid)) {
                PlayerJumpPositions.Remove(fromuid);
            }

            // Clear local authority.
            ClearLocalAuthority(fromuid);

            CCNet.RemovePeer(fromuid);
        });

        CandyCave.connected = true;
    }

    public World GetWorld() {
        return world;
    }

	void Update() {
		CheckAuthority ();
		CheckLocalAuthority ();

		// Redundant, should just use isLocalAuthority instead.
		CandyCave.SetAuthority (isLocalAuthority);

		// doPublishUpdate is one-shot: it is cleared before publishing, and only the local
		// authority sends.
		if (isLocalAuthority && doPublishUpdate) {
			doPublishUpdate = false;
			PublishWorldUpdate ();
		}

		_localAuthority = GetLocalAuthority ();
		InGameDebugUI.SetLocalAuthority(GetLocalAuthority().ToString());

		// The counter drops by one per frame until it reaches 0.
		if (Collectable.canPlayCollect > 0) {
			Collectable.canPlayCollect--;
		}
	}

    void CheckAuthority()
    {
        if (!isAuthority && !searching)
        {
            timeSinceAuthority += Time.deltaTime;
            // Presence arrives every 0.5 s, so 4 s is roughly eight missed broadcasts before this
            // client claims global authority.
            if (timeSinceAuthority > 4f)
            {
                isAuthority = true;
                authority = CCNet.networkID;
                PublishPresence();
            }
        }
    }

    void CheckLocalAuthority() {
        if (!isLocalAuthority && !searching) {
            timeSinceLocalAuthority += Time.deltaTime;
			// Two seconds, about four missed presence or world messages, passes before this client
			// claims its own level.
			if (timeSinceLocalAuthority > 2f) {
				SetLocalAuthority(world.level, CCNet.networkID);
				PublishPresence ();
			}
        }
    }

    /// <summary>
    /// Network id 0 marks a level with no local authority. Every scan over localAuthorities
    /// requires Value &gt; LAUTH_NOAUTH.
    /// </summary>
    const int LAUTH_NOAUTH = 0;

    /// <summary>
    /// LAUTH_NOAUTH is returned both when there is no world and when the current level has no
    /// entry.
    /// </summary>
    public int GetLocalAuthority() {
        if(world != null && localAuthorities.ContainsKey(world.level)) {
            return localAuthorities[world.level];
        }
		return LAUTH_NOAUTH; // Cannot handle local authority without a world.
	}

	public int GetLevelAuthority(int level) {
        if (world != null && localAuthorities.ContainsKey(level)) {
            return localAuthorities[level];
        }
		return LAUTH_NOAUTH;
	}

	/// <summary>
	/// Only the first level found for this id is reset, and the entry stays with value
	/// LAUTH_NOAUTH.
	/// </summary>
	void ClearLocalAuthority(int value) {
		if (localAuthorities.ContainsValue (value)){
			int authorityLevel = -1;
			bool foundAuthority = false;
            foreach (KeyValuePair<int, int> authority_pair in localAuthorities)
            {
                if (authority_pair.Value == value) {
					foundAuthority = true;
					authorityLevel = authority_pair.Key;
					break;
				}
			}

			if (foundAuthority) {
                localAuthorities[authorityLevel] = LAUTH_NOAUTH;
			}
		}
	}

    /// <summary>
    /// Every level already held by this id is reset to LAUTH_NOAUTH before the new level is
    /// assigned, so one id holds at most one level. For example, {2:7, 3:7} followed by
    /// SetLocalAuthority(4, 7) gives {2:0, 3:0, 4:7}. The entries are kept rather than removed, and
    /// isLocalAuthority is recomputed for the current level at the end.
    /// </summary>
    void SetLocalAuthority(int level, int value) {
		// Clear all authorities linked to value.

		if (localAuthorities.ContainsValue (value)) {
			var matchedAuthorities = new List<int> ();
            foreach (KeyValuePair<int, int> authority_pair in localAuthorities)
            {
                if (authority_pair.Value == value) {
					matchedAuthorities.Add (authority_pair.Key);
				}
			}

			foreach (int matchingAuthority in matchedAuthorities) {
				localAuthorities[matchingAuthority] = LAUTH_NOAUTH;
			}
		}

        // Set the new local authority.

        if (localAuthorities.ContainsKey(level)) {
            localAuthorities[level] = value;
		}
        else {
            localAuthorities.Add(level, value);
        }

        isLocalAuthority = GetLocalAuthority() == CCNet.networkID;
	}

	public void StartBroadcastingPresence() {
		// BroadcastPresence sets broadcastingPresence before its first yield, so it must start
		// first. If worldUpdate started first, it would see the flag false and exit at once.
		StartCoroutine(BroadcastPresence());
		StartCoroutine (worldUpdate ());
	}

	public void PublishWorldUpdate () {
		if (isLocalAuthority && world != null) {
			Dictionary<string, object> actors = world.GetActors ();
			// Empty actor sets are not published.
			if (actors.Count > 0) {
				CCNet.Publish("world", new Map {
					{ "actors", actors}, 
					{ "level", world.level}
				}, false);

			}
		}
	}

	public IEnumerator worldUpdate() {
		while (broadcastingPresence) {
			PublishWorldUpdate ();

				yield return new WaitForSeconds (0.3f);
		}
	}

    public void StopBroadcastingPresence() {
        if (broadcastingPresence) {
            if(isAuthority) {
                isAuthority = false;
                authority = 0;
                SetLocalAuthority(world.level, LAUTH_NOAUTH);
            }

            // Authority 0 tells receivers that tracked this client as authority to take the role
            // themselves.
            CCNet.Publish("disconnect", new Map{{ "authority", 0 }}, false);
            // Clearing the flag ends both broadcast loops at their next wake-up.
            broadcastingPresence = false;
            CandyCave.connected = false;
        }
    }

    public void LeaveGame() {
        PostGameStats();
        StopBroadcastingPresence();
		MarketUI.defaultOpen = true;
    }

    void PublishPresence() {
        Vector3 dest = MainPlayer.GetDestination();

        Map genericPresence = new Map {
            {"x", dest.x },
            {"y", dest.y },
            {"z", dest.z },

            {"authority", authority},

            {"seed", seed}
        };

        // If possible, add body state.
        if (MainPlayer != null && MainPlayer.body != null) {
            genericPresence.Add("b", MainPlayer.body.Encode());
        }

        // While no world exists the client reports level 0, which live presence handlers ignore.
        if (world != null) {
            // Hopefully level has been initialized!
            genericPresence.Add("level", world.level);
            genericPresence.Add("localAuthority", GetLocalAuthority());
        }
        else {
            genericPresence.Add("level", 0);
            genericPresence.Add("localAuthority", LAUTH_NOAUTH);
        }

        CCNet.Publish("presence", genericPresence, true);
    }

    IEnumerator BroadcastPresence() {
        if(!broadcastingPresence) {
            broadcastingPresence = true;

            while (broadcastingPresence) {
                PublishPresence();
                yield return new WaitForSeconds(0.5f);
            }
        }
    }

    public void LevelUp() {
        // Disable buttons.
        LevelUpUI LevelUpScript = UIScripts.GetComponent<LevelUpUI>();
        LevelUpScript.LevelUpStart();

        // This is published before the world is regenerated, so the message carries the level
        // being left.
        CCNet.Publish("levelup", new Map { { "level", world.level } }, false);

        foreach(Transform t in transform) {
            Destroy(t.gameObject);
        }

		// Reset portal state.
		isLocalAuthority = false;
		timeSinceLocalAuthority = 0f;

		// This client claims the next level only if nobody is known to hold it.
		if (GetLevelAuthority(world.level + 1) == LAUTH_NOAUTH) {
			CandyCave.Log ("Setting self as local authority for level:" + (world.level + 1));
			SetLocalAuthority (world.level + 1, CCNet.networkID);
			isLocalAuthority = true;
		}

		CandyCave.RemoveAllOtherPlayers ();

        // Let the game know whether we're the local authority or not.
        CandyCave.SetAuthority(isLocalAuthority);

        // Regeneration uses the same seed, so peers build the same next level.
        world.Generate(seed, -1);

        CandyCave.LevelUp(world.level);

		CandyCave.candyEarnedThisLevel = 0;
        CandyCave.enemiesDefeatedThisLevel = 0;

        System.GC.Collect ();
    }

	public bool CanPortal() {
		int thisLevel = world.level;
		int maxLevel = 0;
        foreach(KeyValuePair<int,int> k_v in localAuthorities){
			// Only levels above the current one that have a live authority count. Because maxLevel
			// starts at 0, level 0 never qualifies.
			if(k_v.Value>LAUTH_NOAUTH && k_v.Key> thisLevel && k_v.Key > maxLevel) {
				maxLevel = k_v.Key;
			}
		}

		if (maxLevel > thisLevel) {
			return true;
        }
		return false;
	}

	public void PortalUp() {
		int thisLevel = world.level;
		int maxLevel = 0;
        foreach (KeyValuePair<int,int> k_v in localAuthorities) {
			if(k_v.Value>LAUTH_NOAUTH && k_v.Key> thisLevel && k_v.Key> maxLevel) {
				maxLevel = k_v.Key;
			}
		}

		if (maxLevel > thisLevel) {
			CCNet.Publish ("levelup", new Map{ { "level", world.level } }, false);

			foreach (Transform t in transform) {
				Destroy (t.gameObject);
			}

			// Reset portal state.
			isLocalAuthority = false;
			timeSinceLocalAuthority = 0f;

			CandyCave.RemoveAllOtherPlayers ();

			// Let the game know whether we're the local authority or not.
			CandyCave.SetAuthority (isLocalAuthority);

			world.Generate (seed, maxLevel);

			CandyCave.LevelUp (maxLevel);

			CandyCave.candyEarnedThisLevel = 0;
			CandyCave.enemiesDefeatedThisLevel = 0;
		}
	}

    public void OnDeath(GameObject playerObject) {
        StartCoroutine(OnDeathFlow(playerObject));
    }

    private IEnumerator OnDeathFlow(GameObject playerObject) {
        CandyCave.SetOnBackButton(null);
        CandyCave.DisableBackButton();

        InGameUI inGameUI = UIScripts.GetComponent<InGameUI>();

        // Make the save me thing.

        bool saved = false;
        bool bankOpened = false;

        var anchor = GUI.Create("square.png", "square.png", 0f, 0f, 20f);
        anchor.hidden = true;
        anchor.SetWorldAnchor(playerObject);

		var saveme = GUI.Create ("saveme-blank.png", "saveme-blank-depressed.png", 0f, 0f, -1f);

        saveme.SetParent(anchor);
		//save me position
		saveme.SetFixedPosition (0, 0.3253064f);

        var label = GUI.CreateText("SaveMe", 0f, 0f, -2f);
        label.SetParent(saveme);
        label.SetFixedPosition(0.03043435f, -0.02425343f);
        label.scale = 0.6f;
        label.FitTextInside(saveme, 10f, .5f, false);

        var counter_circle = GUI.Create("countdown-circle.png", "countdown-circle.png", 0f, 0f, -3f);
        counter_circle.SetParent(saveme);
        counter_circle.SetFixedPosition(0.1640967f, 0.01569062f);
        counter_circle.scale = 0.2f;
        counter_circle.SetColor(new Color(0.3f, 0.3f, 0.3f, 1f));

		var counter = GUI.CreateText("3", 0f, 0f, -4f);
		counter.SetParent(saveme);
		counter.SetFixedPosition(0.1640967f, 0.01569062f);
		counter.scale = 0.5f;

		saveme.scale = 0;
        saveme.ScaleTo(.5f, 1.0f, Easing.Quintic.easeOut);

        saveme.onTouchUpInside += delegate (GUIElement self) {
           
            if (CandyCave.CanAffordGems(1)) {
                CandyCave.SpendGems(1);
                CandyCave.mainPlayer.Revive();
                Destroy(anchor.gameObject);
                inGameUI.CloseHomePage();
				saved = true;

            }
            else if(CandyCave.OpenPremiumBank()) {
                // Handle them not getting enough to save.
                bankOpened = true;
                inGameUI.CloseHomePage();
            }
        };


        int seconds = 0;
        int seconds_to_wait = 3;
        // The countdown shows 3, 2, 1, one second apart. While the bank is open the countdown
        // pauses and the loop keeps waiting. If the bank closes without a purchase, the countdown
        // resumes where it stopped.
        while (!saved && (seconds < seconds_to_wait || bankOpened)) {
           
            if (!bankOpened) {
                counter.text = (seconds_to_wait - seconds) + "";
                seconds++;
            }
            else {
                // Remain without save.

                if (CandyCave.CanAffordGems(1)) {
                    CandyCave.SpendGems(1);
                    Destroy(anchor.gameObject);
                    saved = true;
                    CandyCave.ClosePremiumBank();
                    // The bank is closed first, and revival follows half a second later.
                    yield return new WaitForSeconds(.5f);
                    CandyCave.mainPlayer.Revive();
                }
                else if(!BankUI.instance.premiumBankIsOpen) {
                    bankOpened = false;
                } 
            }
            yield return new WaitForSeconds(1.0f);
        }

        inGameUI.CloseHomePage();

        // Handle them not getting ready or not going.
        if (!saved) {
            Destroy(anchor.gameObject);
            DeathUI deathScript = UIScripts.GetComponent<DeathUI>();
            deathScript.OnDeath();
        }

        CandyCave.EnableBackButton();

        yield return null;
    }

    public static void PostGameStats() {
        GameAnalytics.DesignEvent("CandyEarnedInRun", CandyCave.candyEarnedThisRun);
        // This reads the static instance, so a Garden must have started.
        GameAnalytics.DesignEvent("LevelReachedInRun", instance.world.level);
        GameAnalytics.DesignEvent("RunLengthInSeconds", CandyCaveNet.GetTime() - CandyCave.runStartTime);
        GameAnalytics.DesignEvent("PeakPlayersInRun", CandyCave.peakPlayersThisRun);
    }

    //-----------------------
    // CandyCaveMain Delegates
    public void OnQuit() {
        CandyCave.Log("Garden Quit");
        StopBroadcastingPresence();
    }

    public void OnPause() {
        // Stop doing fun stuff.
        StopBroadcastingPresence();
    }

    public void OnResume() {
        StartBroadcastingPresence();
    }
}

/*
 * Runs a networked enemy as a timed state machine driven from FixedUpdate. Each State has an enter
 * handler and a repeating action stored in the actions table. A handler returns the seconds until
 * the next action, which Step turns into a target step count, while ChangeState returns -1 so the
 * entered state's own timing stands. The authority instance decides transitions and damage; other
 * peers apply Encode/Decode snapshots with forced state changes and ease a separate body object
 * toward the synced root position. Subclasses override handlers, and all instances share one
 * static stats table loaded on the first Init.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public class Enemy : Targetable {
    protected static CandyCaveNet CCNet;
    protected static World world;

    /// <summary>
    /// Order matters: checks such as state &lt; State.dying treat every state before dying as
    /// living, and size is the state count used to size the actions table.
    /// </summary>
    public enum State{
        idle,
        move,
        startle,
        alert,
        attack,
        summon,
        spawn,
        stun,
        recover,
        hit,
        dying,
        dead,
        size
    };

    public string EnemyID;
    public GameObject body;
    public string animationName;
    public GameObject OnDeathEffect;
    public GameObject OnHitEffect;
    public AudioClip OnWalkSound;
    public AudioClip OnDeathSound;
    public AudioClip OnAlertSound;
    public AudioClip OnAttackSound;
    public int networkID;
    public string encodedNetworkID;
    /// <summary>
    /// Refreshed from CandyCave.IsAuthority on every FixedUpdate; without it, ChangeState ignores
    /// unforced changes.
    /// </summary>
    protected bool hasAuthority;
    public bool doUpdate;
    public LayerMask unwalkableMask;
    public LayerMask walkableMask;
    /// <summary>
    /// steps counts fixed updates, and target is the step at which the current state's action next
    /// runs.
    /// </summary>
    protected long steps;
    protected long target;
    protected float health = 1;
    /// <summary>
    /// Cooldown measured in fixed steps and counted down once per FixedUpdate; AttackDelay sets it
    /// after each attack.
    /// </summary>
    protected long attackDelay;
    protected float stepsPerSecond;
    protected float currentSpeed;
    protected Stats stats;
    protected string currentAnimation;
    /// <summary>
    /// Visual offset of body from the root transform. Decode adds each network correction here so
    /// the body does not jump, and FixedUpdate decays it on non-authority peers.
    /// </summary>
    protected Vector3 bodyPositionOffest;
    protected float pastOrientation;
    /// <summary>
    /// False until the first Decode; that first snapshot moves the root without adding an offset or
    /// showing the body.
    /// </summary>
    protected bool synced;
    protected float stunLength;
    protected GameObject stunEffect;
    public bool hasExtraAnimations = true;
    public bool willDrop = true;
    protected Vector3 startPosition;
    protected Vector3 direction;
    protected Vector3 avoidance = Vector3.zero;
    protected Vector3 destination;
    /// <summary>
    /// Stench transforms touched since the last Walk; Walk steers away from them and then clears
    /// the list.
    /// </summary>
    protected List<Transform> transfromsToAvoid;
    protected Player currentTarget;
    public State state;
    protected bool alive;
    protected int enemyType;

    /// <summary>
    /// The first State.size slots hold each state's repeating action and the next State.size slots
    /// hold its enter handler, so idle's enter handler sits at index size + 0.
    /// </summary>
    protected Func<float>[] actions = new Func<float>[(int)State.size * 2];

    protected static Hashtable enemyStats = null;

    /// <summary>
    /// Packs the int little-endian into four chars, one byte each; networkID 258 gives the chars 2,
    /// 1, 0, 0. SetNetworkID(string) reverses this.
    /// </summary>
    protected void EncodeNetworkID(){
        encodedNetworkID = string.Empty;
        encodedNetworkID += (char)((this.networkID >>  0) & 255);
        encodedNetworkID += (char)((this.networkID >>  8) & 255);
        encodedNetworkID += (char)((this.networkID >> 16) & 255);
        encodedNetworkID += (char)((this.networkID >> 24) & 255);
    }

    public override void GenerateNetworkID(){
        NextEnemyID++;
        networkID = CCNet.networkID + NextEnemyID % 99999;
        EncodeNetworkID();
    }

    public void SetNetworkID(int newNetworkID){
        networkID = newNetworkID;
        EncodeNetworkID();
    }

    /// <summary>
    /// Expects at least four chars holding byte values; each char is shifted back into its byte
    /// position, so the chars 2, 1, 0, 0 give 258.
    /// </summary>
    public override void SetNetworkID(string newEncodedNetworkID) {
        encodedNetworkID = newEncodedNetworkID;
        networkID = encodedNetworkID[0];
        networkID += encodedNetworkID[1] << 8;
        networkID += encodedNetworkID[2] << 16;
        networkID += encodedNetworkID[3] << 24;
    }

    public override string GetEncodedNetworkID(){
        return encodedNetworkID;
    }

    /// <summary>
    /// Snapshot sent from the authority. Single-letter keys carry type, state, health, spawn XZ,
    /// current position, destination and stun length. Yaw under o is added only for non-hostile
    /// enemies, and t is 0 when there is no target.
    /// </summary>
    public override Dictionary<string, object> Encode(){
        Vector3 pos = this.GetPosition();
        Map data = new Map() {
            { "@", 1 },
            { "id", enemyType },
            { "s", (int)state },
            { "h", health },
            { "p", startPosition.x },
            { "l", startPosition.z },
            { "x", pos.x },
            { "y", pos.y },
            { "z", pos.z },
            { "q", destination.x },
            { "w", destination.y },
            { "e", destination.z },
            { "f", stunLength }
        };
        if (!this.stats.isHostile){
            data.Add("o", body.transform.rotation.eulerAngles.y);
        }
        if (this.currentTarget != null){
            data.Add("t", this.currentTarget.networkID);
        } else {
            data.Add("t", 0);
        }

        return data;
    }

    /// <summary>
    /// The unboxing casts need the exact stored types, int for s and t and float for the rest, or
    /// they throw. Snapshots that arrive after removal are ignored.
    /// </summary>
    public override void Decode(Dictionary<string, object> data){
        if (!alive){ return; }
        int state = (int)data["s"];
        float health = (float)data["h"];
        startPosition.x = (float)data["p"];
        startPosition.z = (float)data["l"];
        float x = (float)data["x"];
        float y = (float)data["y"];
        float z = (float)data["z"];
        float dx = (float)data["q"];
        float dy = (float)data["w"];
        float dz = (float)data["e"];
        int t = (int)data["t"];
        stunLength = (float)data["f"];
        this.health = health;

        // A target id of 0 clears the target; a player lookup happens only when the id has
        // changed.
        if (t == 0){
            currentTarget = null;
        } else if (currentTarget == null || currentTarget.networkID != t){
            this.currentTarget = CandyCave.LookupPlayer(t);
        }

        Vector3 position = new Vector3(x, y, z);
        this.SetDestination(new Vector3(dx, dy, dz));
        // The reported position is nudged 5% toward the destination; for x 0 and a destination x
        // of 10, the root lands at 0.5.
        Vector3 newPosition = Vector3.Lerp(position, destination, 0.05F);
        // From the second snapshot on, the jump is folded into bodyPositionOffest so the body
        // stays put visually and then eases in. Until then, the body stays hidden on peers.
        if (synced){
            bodyPositionOffest += this.transform.position - newPosition;
            if (body != null && !body.activeSelf){
                body.SetActive(true);
            }
        } else {
            synced = true;
        }

        this.transform.position = newPosition;
        if ((int)this.state != state){
            // A remote dead state reached from a living one goes through dying first, so drops,
            // effects and sounds still play locally. force is needed because this peer lacks
            // authority.
            if (this.state != State.dying && this.state != State.dead && state == (int)State.dead){
                ChangeState(State.dying, true);
            } else {
                ChangeState((State)state, true);
            }
        }
        // Rotation is applied only if the snapshot carries it, matching the non-hostile rule in
        // Encode.
        if (!this.stats.isHostile && data.ContainsKey("o")){
            float rotation = (float)data["o"];
            body.transform.rotation = Quaternion.Euler(0.0F, rotation, 0.0F);
        }
    }

    /// <summary>
    /// Clip names join animationName and the state word, so animationName bat with walk gives
    /// bat_walk. Bodies without an Animation component only record the name.
    /// </summary>
    protected void Play(string animation){
        currentAnimation = animation;
        if (body.animation){
            body.animation.CrossFade(animationName + "_" + animation, 0.4F);
        }
    }

    public float GetAnimationLength(string animation){
        return this.body.animation[this.animationName + "_" + animation].length;
    }


    /// <summary>
    /// Picks a wander point within 5 units of the spawn XZ at the current height, so wandering
    /// stays tethered to startPosition.
    /// </summary>
    public void ChangeDirection(){
        Vector2 randomInWorldCoords = new Vector2(this.startPosition.x, this.startPosition.z) + UnityEngine.Random.insideUnitCircle * 5.0F;
        this.SetDestination(new Vector3(randomInWorldCoords.x, this.transform.position.y, randomInWorldCoords.y));
    }

    /// <summary>
    /// Registers one state's pair. A subclass overriding InitStates can add states such as summon
    /// or spawn, which the base list leaves unset.
    /// </summary>
    protected void AddState(State s, Func<float> onEnter, Func<float> action){
        int stateIndex = (int)s;
        this.actions[stateIndex] = action;
        this.actions[(int)State.size + stateIndex] = onEnter;
    }

    /// <summary>
    /// Runs from Awake before Init, because Init already enters idle through the table.
    /// </summary>
    public virtual void InitStates(){
        this.AddState(State.idle, OnIdleEnter, OnIdle);
        this.AddState(State.move, OnMoveEnter, OnMove);
        this.AddState(State.startle, OnStartleEnter, OnStartle);
        this.AddState(State.alert, OnAlertEnter, OnAlert);
        this.AddState(State.attack, OnAttackEnter, OnAttack);
        this.AddState(State.stun, OnStunEnter, OnStun);
        this.AddState(State.recover, OnRecoverEnter, OnRecover);
        this.AddState(State.hit, OnHitEnter, OnHit);
        this.AddState(State.dying, OnDyingEnter, OnDying);
        this.AddState(State.dead, OnDeadEnter, OnDead);
    }

    /// <summary>
    /// Order matters here. hasAuthority is set before ChangeState(idle) so the unforced change is
    /// accepted, and the stats table must be loaded before GetStats reads it. The body is moved to
    /// the root's parent so that only UpdateBodyPosition places it, and it starts hidden until
    /// authority or sync reveals it.
    /// </summary>
    protected void Init(){
        CCNet = CandyCaveNet.instance;
        world = CandyCave.GetWorld();
        this.steps = 0;
        // Converts seconds to fixed steps; with a 0.02 s fixed step this is 50.
        this.stepsPerSecond = 1.0F / Time.fixedDeltaTime;
        alive = true;
        this.hasAuthority = true;
        this.synced = false;
        this.transfromsToAvoid = new List<Transform>();
        Enemy.InitStats();
        this.stats = this.GetStats(this.EnemyID);
        this.enemyType = this.stats.id;
        this.health = this.stats.health;
        this.currentSpeed = this.stats.speed;
        this.startPosition = new Vector3(this.transform.position.x, this.transform.position.y, this.transform.position.z);
        this.body.transform.parent = this.transform.parent;
        this.bodyPositionOffest = Vector3.zero;
        if (this.body.animation){
            this.body.animation.wrapMode = WrapMode.Loop;
        }
        this.ChangeDirection();
        this.ChangeState(State.idle);
        this.body.SetActive(false);
        this.OnInit();
    }

    protected virtual void OnInit(){ }

    public virtual void OnSpawnPointInit(){ }

    //idle
    protected virtual float OnIdleEnter(){
        this.Play("idle");
        this.currentTarget = null;
        // Pauses for 0.5 to 4 s, then OnIdle starts wandering.
        return UnityEngine.Random.Range(0.5F, 4.0F);
    }

    protected virtual float OnIdle(){
        return ChangeState(State.move);
    }

    //move
    protected virtual float OnMoveEnter(){ 
        // Walk in FixedUpdate does the moving, and Check returns the enemy to idle once it is
        // within 0.2 units of the destination; OnMove only keeps rescheduling.
        this.Play("walk");
        this.ChangeDirection();
        return 0.5F; 
    }
    protected virtual float OnMove(){
        return 0.1F;
    }

    //alert
    protected virtual float OnStartleEnter(){ 
        // Startle is a zero-length hop into alert here; subclasses use it as a reaction delay.
        return 0.0F;
    }
    protected virtual float OnStartle(){
        return ChangeState(State.alert);
    }

    protected virtual float OnAlertEnter(){ 
        // Aims 10 units past the current position toward the target. Attacking needs the 3D
        // distance within Range and a height gap under 0.5; during cooldown the enemy stands still
        // instead.
        Vector3 targetPosition = GetTargetPosition();
        this.direction = Vector3.Normalize(transform.position - targetPosition) * -1.0F;
        this.SetDestination(this.GetPosition() + this.direction * 10.0F);
        float distanceToTarget = Vector3.Distance(transform.position, targetPosition);
        float yDiff = transform.position.y - targetPosition.y;
        if (distanceToTarget <= this.Range() && yDiff < 0.5F && yDiff > -0.5F){
            if (this.attackDelay <= 0){
                return ChangeState(State.attack);
            } else {
                this.SetDestination(this.GetPosition());
                return 0.1F;
            }
        }
        if (this.hasExtraAnimations){
            this.Play("run");
        } else {
            this.Play("walk");
        }
        return 0.1F;
    }
    protected virtual float OnAlert(){
        // Gives up when the target is gone or at least five ranges away, which is 10 units for a
        // range of 2. Otherwise it chases to a point 0.5 units short of the target and re-plans
        // every 0.3 s.
        if (this.PlayerIsDeadOrOutOfRange()){
            return ChangeState(State.idle);
        }
        
        Vector3 targetPosition = GetTargetPosition();
        float distanceToTarget = Vector3.Distance(transform.position, targetPosition);
        float yDiff = transform.position.y - targetPosition.y;
        if (distanceToTarget <= this.Range() && yDiff < 0.5F && yDiff > -0.5F){
            if (this.attackDelay <= 0){
                return ChangeState(State.attack);
            } else {
                this.SetDestination(this.GetPosition());
                return 0F;
            }
        }
        if (distanceToTarget >= 5.0F * this.Range()){
            return ChangeState(State.idle);
        } else {
            if (this.hasExtraAnimations){
                if (!this.currentAnimation.Equals("run")){
                    this.Play("run");
                }
            } else if (!this.currentAnimation.Equals("walk")){
                this.Play("walk");
            }
            direction = Vector3.Normalize(transform.position - targetPosition) * -1.0F;
            this.SetDestination(targetPosition - direction.normalized * 0.5F);
            return 0.3F;
        }
    }

    //attack
    protected virtual float OnAttackEnter(){ 
        // Only the authority abandons a missing target; peers play the forced attack as received,
        // and the 0.66 s wind-up precedes OnAttack.
        if (this.hasAuthority && this.PlayerIsDeadOrOutOfRange()){
            return ChangeState(State.idle);
        }
        CandyCave.PlayAudio(this.OnAttackSound, this.transform.position);
        LookAtTarget();
        this.Play("attack");
        return 0.66F;
    }
    protected virtual float OnAttack(){
        // Damage applies only on the authority and only if the target is still alive. The cooldown
        // is 2 s in steps, which is 100 at 50 steps per second.
        if (this.hasAuthority && !this.PlayerIsDeadOrOutOfRange()){
            this.currentTarget.DeliverDamage(this.stats.attack, this.transform.position);
        }
        attackDelay = AttackDelay();
        this.Play("idle");
        return ChangeState(State.recover);
    }

    //stun
    protected virtual float OnStunEnter(){ 
        // Stops animation so the enemy freezes. The effect is parented to the root and
        // self-destructs after stunLength, which is also how long this state waits.
        if (this.body.animation != null){
            this.body.animation.Stop();
        }
        this.stunEffect = CandyCave.Instantiate("SnowStunEffect", this.transform.position, Quaternion.identity, false);
        this.stunEffect.GetComponent<SelfDestruct>().SetTime(stunLength);
        this.stunEffect.transform.parent = this.transform;
        return this.stunLength; 
    }
    protected virtual float OnStun(){
        CandyCave.Instantiate("StunBreakEffect", this.transform.position, Quaternion.identity, false);
        // Resumes chasing if a target is set, for example by the stunning attacker; otherwise it
        // idles.
        if (this.currentTarget != null){
            return ChangeState(State.alert);
        } else {
            return ChangeState(State.idle);
        }
    }

    //recover
    protected virtual float OnRecoverEnter(){ 
        return 2.0F; 
    }
    protected virtual float OnRecover(){
        // Clears any remaining cooldown before chasing again, so the 2 s spent in recover is the
        // pause between attacks.
        this.attackDelay = 0;
        return ChangeState(State.alert);
    }

    //hit
    protected virtual float OnHitEnter(){ 
        // A 0.5 s flinch, after which OnHit resumes alert or idle.
        this.Play("hit");
        if (this.OnHitEffect != null){
            GameObject.Instantiate(this.OnHitEffect, this.transform.position, Quaternion.identity);
        }
        return 0.5F;
    }
    protected virtual float OnHit(){
        if (this.currentTarget != null){
            return ChangeState(State.alert);
        } else {
            return ChangeState(State.idle);
        }
    }

    //dying
    protected virtual float OnDyingEnter(){ 
        if (this.OnDeathEffect != null){
            GameObject.Instantiate(this.OnDeathEffect, this.transform.position, this.body.transform.rotation);
        }
        // Bosses leave a chest carrying their drop list, and other enemies scatter drops at their
        // position. With an Animation component the death clip plays once and the state waits 1.3
        // s; otherwise it waits 0.5 s.
        if (this.willDrop){
            if (this.stats.isBoss){
                Transform chestTransform = world.SpawnChest(this.transform.position, Quaternion.Euler(0.0F, -45.0F, 0.0F), "BigChest");
                Chest chest = chestTransform.GetComponent<Chest>();
                chest.SetDrops(this.stats.drops);
            } else {
                world.Drop(this.GetPosition(), this.stats.drops);
            }
        }
        CandyCave.PlayAudio(this.OnDeathSound, this.transform.position);
        CandyCave.PlayAudio("starSound", this.transform.position);
        if (this.body.animation){
            this.body.animation.wrapMode = WrapMode.Once;
            this.Play("death");
            return 1.3F;
        }
        return 0.5F; 
    }
    protected virtual float OnDying(){
        // Forced so that peers without authority also reach dead.
        return ChangeState(State.dead, true);
    }

    //dead
    protected virtual float OnDeadEnter(){ 
        // Only the authority destroys the actor. Until then the dead action keeps ticking every
        // second, and ChangeState ignores any later change.
        if (CandyCave.IsAuthority()){
            world.DestroyActor(this);
        }
        return 1.0F; 
    }
    protected virtual float OnDead(){
        return 1.0F;
    }

    void Awake(){
        this.InitStates();
        this.Init();
    }

    public override void RemoveSelf(){
        // The body is destroyed separately because Init moved it out of this object's hierarchy.
        // alive guards against a second removal, and Decode stops once it is false.
        if (this.body != null){
            GameObject.Destroy(this.body.gameObject);
        }
        if (alive && this.gameObject != null){
            world.RemoveEnemy(this);
            GameObject.Destroy(this.gameObject);
            alive = false;
        }
    }


    /*
    * State actions below this point
    */

    public void TakeAction(int index){
        // A non-negative result schedules the next action: at step 100, a result of 0.5 s with 50
        // steps per second gives target 126. A negative result, as every ChangeState returns,
        // leaves the target the entered state just set.
        float actionResult = this.actions[index].Invoke();
        if (actionResult >= 0){
            this.target = this.steps + 1 + (long)(actionResult * this.stepsPerSecond);
        }
    }

    public float ChangeState(State newState, bool force = false){
        // Calls the new state's enter handler at once, which may chain into further ChangeState
        // calls. With neither authority nor force, nothing changes and the target stays passed, so
        // Step retries the same action on the next update. Dead is final.
        doUpdate = true;
        if (this.state != State.dead){
            if (this.hasAuthority || force){
                int calledOnEnterIndex = (int)State.size + (int)newState;
                this.state = newState;
                this.TakeAction(calledOnEnterIndex);
            }
        }
        return -1.0F;
    }

    public void Step(){
        // Runs the current state's action once the scheduled step is reached.
        if (this.steps >= this.target) {
            this.TakeAction((int)this.state);
        }
        this.steps++;
    }

    /*
    * End of state actions for now
    */

    protected float Range(){
        return this.stats.range;
    }

    protected float DealDamage(){
        return 1.0F;
    }

    protected virtual long AttackDelay(){
        // Two seconds expressed in fixed steps.
        return (long)(2.0F * stepsPerSecond);
    }

    public override bool IsDead(){
        return (this.state == State.dead || this.state == State.dying);
    }

    
    protected static int NextEnemyID = 0;

    private Stats GetStats(string id){
        // Reads the row keyed by EnemyID from the shared table, so InitStats must have run first.
        return new Stats((Hashtable)enemyStats[id]);
    }

    public Stats GetStats(){
        return this.stats;
    }

    protected void LookAtTarget(){
        // Turns the body toward the target around the vertical axis only, by zeroing pitch.
        if (this.body != null && !IsDead() && body.animation){
            Vector3 targetPosition = GetTargetPosition();
            this.body.transform.LookAt(targetPosition);
            Vector3 lookAngles = this.body.transform.rotation.eulerAngles;
            lookAngles.x = 0;
            this.body.transform.rotation = Quaternion.Euler(lookAngles);
        }
    }

    protected void Avoid(Transform other){
        if (!this.transfromsToAvoid.Contains(other)){
            this.transfromsToAvoid.Add(other);
        }
    }

    public override Vector3 GetPosition(){
        return this.transform.position;
    }

    public Vector3 GetTargetPosition(){
        // Returns the origin when there is no target, so callers check the target first.
        if (this.currentTarget != null){
            return currentTarget.GetPosition();
        }
        return Vector3.zero;
    }

    protected bool PlayerIsDeadOrOutOfRange(){
        // True when there is no target or the target is dead; distance is not checked here.
        if (this.currentTarget == null){
            return true;
        }
        if (this.currentTarget.IsDead()){
            return true;
        }
        return false;
    }

    protected bool TargetIsInRange(){
        Vector3 targetPosition = GetTargetPosition();
        float distanceToTarget = Vector3.Distance(transform.position, targetPosition);
        return distanceToTarget <= Range();
    }

    public bool Stun(float duration){
        return this.Stun(duration, null);
    }

    public bool Stun(float duration, Player attacker){
        // Ignored while dying, dead or already stunned. An attacker becomes the target only when
        // none is set, so the enemy can chase after the stun.
        if (this.state < State.dying && this.state != State.stun) {
            this.stunLength = duration;
            if (this.currentTarget == null && attacker != null && !attacker.IsDead()){
                this.currentTarget = attacker;
            }
            ChangeState(State.stun);
        }
        return false;
    }

    public bool TakeDamage(float amount){
        return TakeDamage(amount, null);
    }

    public bool TakeDamage(float amount, Player attacker){
        // Returns true only on the killing hit, and any hit ends the visual stun effect. A lethal
        // hit on a hostile enemy publishes the attacker's id as a kill. A non-lethal hit adopts
        // the attacker as target if none is set, then flinches.
        if (this.state < State.dying) {
            this.health -= amount;
            RemoveStun();
            if (this.health <= 0){
                if (attacker != null && this.stats.isHostile){
                    CCNet.Publish("kill", new Map(){
                        { "attacker", attacker.networkID }
                    });
                }
                ChangeState(State.dying);
                return true;
            } else {
                if (this.currentTarget == null && attacker != null && !attacker.IsDead()){
                    this.currentTarget = attacker;
                }
                ChangeState(State.hit);
                return false;
            }
        }
        return false;
    }

    protected void LookTowardsTarget(){
        // Rotates the body at most 0.2 radians per call toward the destination, keeping only yaw.
        Vector3 targetDir = destination - transform.position;
        float step = 0.2F;
        Vector3 newDir = Vector3.RotateTowards(this.body.transform.forward, targetDir, step, 0.0F);

        if (this.body.animation){
            Vector3 lookAngles = Quaternion.LookRotation(newDir).eulerAngles;
            lookAngles.x = 0;
            lookAngles.z = 0;
            this.body.transform.rotation = Quaternion.Euler(lookAngles);
        }
    }

    public virtual void UpdateBodyPosition(){
        this.body.transform.position = this.transform.position + this.bodyPositionOffest;
    }

    // Enemy code
    public void FixedUpdate() {
        // Each step refreshes authority, runs due actions and ticks the cooldown, then for a
        // living enemy checks transitions and walks. Non-authority offsets shrink to 16/17 each
        // step, for example from 1.7 to 1.6; the authority just shows the body.
        this.hasAuthority = CandyCave.IsAuthority();
        this.Step();
        if (attackDelay > 0){
            attackDelay--;
        }
        if (this.state != State.dead){
            this.Check();
            if (this.state == State.move || this.state == State.alert){
                this.Walk();
            }
            if (!this.hasAuthority){
                this.bodyPositionOffest = (this.bodyPositionOffest * 16 + Vector3.zero) / 17;
            } else if (!this.body.activeSelf) {
                this.body.SetActive(true);
            }
            UpdateBodyPosition();
        }
    }

    public virtual void OnTriggerEnter(Collider c){
        GameObject other = c.gameObject;
        // EnemyStench colliders are steered around. For a PlayerStench collider, the parent
        // carries the Player, and the authority startles toward it only when it holds no target,
        // is living, not spawning and not stunned, and has walkable ground all the way to the
        // player.
        if (other.CompareTag("EnemyStench")){
            this.Avoid(other.transform);
        } else if (other.CompareTag("PlayerStench") && this.hasAuthority && this.body.animation && this.state != State.stun){
            Player enemyPlayer = other.transform.parent.gameObject.GetComponent<Player>();
            if (!enemyPlayer.IsDead() && this.currentTarget == null && this.state < State.dying && this.state != State.spawn && this.WalkCheck(enemyPlayer)){
                this.currentTarget = enemyPlayer;
                ChangeState(State.startle);
            }
        }
    }

    public virtual void OnTriggerStay(Collider c){
        GameObject other = c.gameObject;
        // Repeats the same acquisition on every physics step while overlapping, so a player who
        // becomes reachable later is still noticed.
        if (other.CompareTag("EnemyStench")){
            this.Avoid(other.transform);
        } else if (other.CompareTag("PlayerStench") && this.hasAuthority && this.body.animation && this.state != State.stun && this.PlayerIsDeadOrOutOfRange()){
            Player enemyPlayer = other.transform.parent.gameObject.GetComponent<Player>();
            if (!enemyPlayer.IsDead() && this.currentTarget == null && this.state < State.dying && this.state != State.spawn && this.WalkCheck(enemyPlayer)){
                this.currentTarget = enemyPlayer;
                ChangeState(State.startle);
            }
        }
    }

    public virtual void OnTriggerExit(Collider c){
        GameObject other = c.gameObject;
        if (other.CompareTag("PlayerStench") && this.hasAuthority && this.body.animation){
            Player enemyPlayer = other.transform.parent.gameObject.GetComponent<Player>();
            if (enemyPlayer == this.currentTarget){
            }
        }
    }

    public void Walk(){
        // Moves currentSpeed units per fixed step toward the destination, bent away from stench
        // sources lying within 90 degrees of the heading, then snaps the height to the terrain
        // below. The WalkCheck call first may stop the walk by switching to idle.
        this.WalkCheck();
        Vector3 dir = -(this.transform.position - this.destination).normalized;
        this.avoidance = Vector3.zero;
        foreach (Transform t in this.transfromsToAvoid){
            if (t != null){
                Vector3 avoid = this.transform.position - t.position;
                if (Vector3.Angle(dir, avoid) < 90){
                    this.avoidance += avoid;
                }
            }
        }
        this.avoidance = this.avoidance.normalized;
        this.transfromsToAvoid.Clear();
        this.transform.Translate((dir + this.avoidance).normalized * this.currentSpeed, Space.World);
        RaycastHit terrainInfo = world.GetInfoAtPoint(transform.position);
        if (terrainInfo.collider != null){
            this.transform.position = new Vector3(this.transform.position.x, terrainInfo.point.y, this.transform.position.z);
        }
        this.LookTowardsTarget();
    }

    public virtual bool WalkCheck(Player potentialTarget = null){
        int numChecks = 1;
        Vector3 startPosition = GetPosition();
        Vector3 endPosition = destination;
        if (potentialTarget != null){
            endPosition = potentialTarget.GetPosition();
        }
        float maxStep = 0.5F;
        Vector3 step = (this.transform.position - endPosition).normalized * -maxStep;
        Vector3 point = startPosition + step;
        if (potentialTarget != null){
            // With a target, the whole path is sampled every 0.5 units: at 3.7 units, (int)3.7 = 3
            // gives 6 checks, and paths under one unit get 2.
            numChecks = ((int)(1.0F / maxStep)) * (int)((startPosition - endPosition).magnitude);
            if (numChecks < 2){
                numChecks += 2;
            }
        }
        float height = startPosition.y;
        for (int i = 0; i < numChecks; i++){
            // A point is walkable when walkable ground lies within 10 units below a spot one unit
            // above it and no unwalkable layer lies within 15 units below ten units above it. Each
            // sampled ground height may differ from the previous one by at most 0.5.
            bool badHeight = Physics.Raycast(point + Vector3.up * 10.0F, -Vector3.up, 15.0F, this.unwalkableMask);
            bool goodHeight = Physics.Raycast(point + Vector3.up, -Vector3.up, 10.0F, this.walkableMask);
            if (goodHeight && !badHeight){
                RaycastHit nextPositionInfo = world.GetInfoAtPoint(point + Vector3.up);
                if (nextPositionInfo.collider == null || nextPositionInfo.point.y > height + 0.5F || nextPositionInfo.point.y < height - 0.5F){
                    // Only the destination check, made without a target, stops the enemy; a target
                    // check just reports false.
                    if (potentialTarget == null){
                        ChangeState(State.idle);
                        this.destination = this.transform.position;
                    }
                    return false;
                }
                height = nextPositionInfo.point.y;
                point = point + step;
                continue;
            } else {
                if (potentialTarget == null){
                    destination = point - step;
                    ChangeState(State.idle);
                    this.destination = this.transform.position;
                    return false;
                } else {
                    return false;
                }
            }
        }
        return true;
    }

    void Check(){
        // Drops out of attack when the target leaves Range. A move or chase ends at the
        // destination only when no target is held and no cooldown is running.
        if (this.state == State.attack && currentTarget != null && !TargetIsInRange()){
            this.ChangeState(State.alert);
        }
        
        if (this.state == State.move || this.state == State.alert){
            if (Vector3.Distance(transform.position, destination) <= 0.2F &&
                attackDelay <= 0 && this.currentTarget == null){
                    ChangeState(State.idle);
            }
        }
    }
    
    public void SetDestination(Vector3 newDestination){
        this.destination = newDestination;
        // direction becomes a 0.1-length vector toward the new destination.
        this.direction = Vector3.Normalize(transform.position - destination) * -0.1F;
    }
    
    public static void InitStats(){
        // Loads the enemies table once, shared by all instances.
        if (enemyStats == null){
            enemyStats = CandyCave.LoadResourceTable("enemies");
        }
    }

    public void RemoveStun() {
        // Removes only the visual stun effect; the state is left for the caller's next
        // ChangeState.
        if (this.state == State.stun && this.stunEffect != null){
            GameObject.Destroy(this.stunEffect);
            CandyCave.Instantiate("StunBreakEffect", transform.position, Quaternion.identity, false);
        }
    }

    public static Hashtable GetEnemyStats(){
        return enemyStats;
    }
}

/*
 * Stationary enemy that does nothing until it is killed, then explodes. Idle reschedules only
 * every 999 s, and startle, alert, attack and hit all fall straight back to idle. Its trigger
 * handlers are empty, so it never acquires a player. On death, the authority damages everything
 * within 2 units.
 */
using UnityEngine;

public class ExplosiveCupcake : Enemy {
    protected override float OnIdleEnter(){
        return 999.0F;
    }

    protected override float OnIdle(){
        return ChangeState(State.idle);
    }

    protected override float OnStartleEnter(){ 
        return ChangeState(State.idle);
    }

    protected override float OnAlertEnter(){ 
        return ChangeState(State.idle);
    }

    protected override float OnAttackEnter(){ 
        return ChangeState(State.idle);
    }

    protected override float OnHit(){
        return ChangeState(State.idle);
    }

    //dying
    protected override float OnDyingEnter(){ 
        if (this.OnDeathEffect != null){
            GameObject.Instantiate(this.OnDeathEffect, this.transform.position, this.body.transform.rotation);
        }
        if (this.willDrop){
            world.Drop(this.GetPosition(), this.stats.drops);
        }
        CandyCave.PlayAudio(this.OnDeathSound, this.transform.position);
        CandyCave.PlayAudio("starSound", this.transform.position);
        if (CandyCave.IsAuthority()){
            // Enemies in the blast are damaged through a published attack message keyed by their
            // encoded ids, and players are damaged directly.
            Collider[] colliders = Physics.OverlapSphere(this.GetPosition(), 2.0F);
            foreach (Collider c in colliders){
                GameObject other = c.gameObject;
                if (other.CompareTag("Enemy")){
                    Enemy enemy = other.GetComponent<Enemy>();
                    CCNet.Publish("attack", new Map(){
                        { "eid", enemy.encodedNetworkID },
                        { "attacker", this.networkID },
                        { "level", CandyCave.world.level },
                        { "amount", this.stats.attack }
                    });
                } else if (other.CompareTag("Player")){
                    Player player = other.GetComponent<Player>();
                    player.DeliverDamage(this.stats.attack, this.GetPosition(), true);
                }
            }
        }
        // Hides the body and its immediate children only, while the object stays in place until
        // the dead state removes it.
        foreach (Transform c in this.body.transform){
            if (c.renderer != null){
                c.renderer.enabled = false;
            }
        }
        if (this.body.renderer != null){
            this.body.renderer.enabled = false;
        }
        // Waits 0.5 s before OnDying forces dead.
        return 0.5F; 
    }

    public override void OnTriggerEnter(Collider c){ }

    public override void OnTriggerStay(Collider c){ }

    public override void OnTriggerExit(Collider c){ }
}

/*
 * Stationary ranged enemy. It waits in idle until the inherited trigger handlers startle it, then
 * faces the target and fires projectiles while the target stays within Range. When the target
 * leaves Range it drops back to idle instead of chasing. Its destination is kept at its own
 * position, so Walk has no heading toward the target.
 */
using UnityEngine;

public class Gargoyle : Enemy {
    /// <summary>
    /// Target position captured at wind-up, so the projectile flies to where the target stood 0.66
    /// s earlier.
    /// </summary>
    private Vector3 projectileTarget;

    protected override float OnIdleEnter(){
        this.Play("idle");
        this.currentTarget = null;
        return 999.0F;
    }

    protected override float OnIdle(){
        return 999.0F;
    }

    protected override float OnStartleEnter(){ 
        CandyCave.PlayAudio(this.OnAlertSound, this.transform.position);
        this.Play("startle");
        return 1.6F;
    }

    protected override float OnAlertEnter(){
        this.Play("alert");
        Vector3 targetPosition = GetTargetPosition();
        this.direction = Vector3.Normalize(transform.position - targetPosition) * -1.0F;
        this.SetDestination(this.GetPosition());
        LookAtTarget();
        return 0.1F;
    }

    protected override float OnAlert(){
        if (this.PlayerIsDeadOrOutOfRange()){
            return ChangeState(State.idle);
        }
        
        Vector3 targetPosition = GetTargetPosition();
        float distanceToTarget = Vector3.Distance(transform.position, targetPosition);
        // There is no five-range chase as in the base alert; leaving Range ends the engagement.
        if (distanceToTarget > this.Range()){
            return ChangeState(State.idle);
        } else {
            if (this.attackDelay <= 0){
                return ChangeState(State.attack);
            }
            direction = Vector3.Normalize(transform.position - targetPosition) * -1.0F;
            this.SetDestination(this.GetPosition());
            LookAtTarget();
            return 0.1F;
        }
    }

    protected override float OnAttackEnter(){ 
        if (this.hasAuthority && this.PlayerIsDeadOrOutOfRange()){
            return ChangeState(State.idle);
        }

        if (this.currentTarget != null){
            this.projectileTarget = currentTarget.GetPosition();
        } else {
            return ChangeState(State.idle);
        }
        
        CandyCave.PlayAudio(this.OnAttackSound, this.transform.position);
        LookAtTarget();
        this.Play("attack");
        return 0.66F;
    }
    protected override float OnAttack(){
        if (this.hasAuthority){
            CandyCave.world.SpawnProjectile(transform.position, this.projectileTarget, 0.0F, stats.attack);
        }
        attackDelay = AttackDelay();
        Play("alert");
        return ChangeState(State.recover);
    }

    /// <summary>
    /// Always true, so any player entering the stench trigger is acquired regardless of terrain,
    /// and the check inside Walk never stops it.
    /// </summary>
    public override bool WalkCheck(Player potentialTarget = null){
        return true;
    }
}

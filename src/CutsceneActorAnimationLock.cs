/*
 * Pins an Animator to a pose driven by unscaled time. Hold records the state, speed, start
 * fraction and the matching clip's length and looping, then each LateUpdate replays the state at
 * the computed normalized time with speed zero so the controller cannot advance it.
 */
using System;
using UnityEngine;

public class CutsceneActorAnimationLock : MonoBehaviour
{
    public Animator animator;
    public string clip;
    public float speed = 1f;
    public float normalizedStart;
    float _startedAt, _duration = 1f;
    bool _loops = true;

    public void Hold(Animator target, string state, float playbackSpeed, float start)
    {
        animator = target;
        clip = state;
        speed = playbackSpeed;
        normalizedStart = start;
        _startedAt = Time.unscaledTime;
        // These defaults apply when no clip name matches the state, ignoring case.
        _duration = 1f;
        _loops = true;
        if (animator != null && animator.runtimeAnimatorController != null)
        {
            foreach (AnimationClip item in animator.runtimeAnimatorController.animationClips)
            {
                if (item == null || !string.Equals(item.name, clip, StringComparison.OrdinalIgnoreCase)) continue;
                _duration = Mathf.Max(0.01f, item.length);
                _loops = item.isLooping;
                break;
            }
        }
        EvaluatePose();
    }
    void LateUpdate() { EvaluatePose(); }
    void EvaluatePose()
    {
        if (animator == null || string.IsNullOrEmpty(clip)) return;
        var elapsed = Mathf.Max(0f, Time.unscaledTime - _startedAt) * Mathf.Abs(speed);
        var time = normalizedStart + elapsed / Mathf.Max(0.01f, _duration);
        // Start 0.25 plus 1.5 s elapsed on a 2 s clip gives 1.0, which wraps to 0 when looping or
        // clamps to 0.999 otherwise.
        time = _loops ? Mathf.Repeat(time, 1f) : Mathf.Min(time, 0.999f);
        animator.Play(clip, 0, time);
        animator.speed = 0f;
        animator.Update(0f);
    }
}

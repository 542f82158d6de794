/*
 * Owns the race's non-engine sound: Init creates a looping rain source and an effects source,
 * renders all effect clips once, hooks the player's impact event and attaches an EngineAudio to
 * every racer with the player's body as listener velocity. Update then turns race state changes
 * into one-shot effects by comparing against values remembered from the previous frame, and eases
 * rain volume toward a level set by the player's current track zone.
 */
using UnityEngine;

namespace NeonRain
{
    /// <summary>Takes the already-generated sounds from ProceduralAudio,
    /// watches race state and plays pre-rendered clips at the right moment: countdown beeps, lap chimes on crossing the line,
    /// hit/landing thuds on impacts and a wind rush when grabbing a boost pad, plus a looping sheet of rain.</summary>
    public class RaceAudio : MonoBehaviour
    {
        RaceManager race;
        AudioSource rain, sfx;
        AudioClip beepLow, beepHigh, chime, impact, whoosh;
        /// <summary>
        /// lastCount starts at -1 so the first countdown value always counts as a change.
        /// </summary>
        int lastCount = -1, lastLap;
        float lastPadFlash, impactCooldown;

        public void Init(RaceManager race, Transform listener)
        {
            this.race = race;

            rain = gameObject.AddComponent<AudioSource>();
            rain.clip = ProceduralAudio.RainLoop();
            rain.loop = true;
            rain.spatialBlend = 0f;
            rain.volume = 0.5f;
            rain.priority = 10;
            rain.Play();

            sfx = gameObject.AddComponent<AudioSource>();
            sfx.spatialBlend = 0f;
            sfx.priority = 5;
            beepLow = ProceduralAudio.Beep(660f, 0.18f);
            beepHigh = ProceduralAudio.Beep(1320f, 0.5f);
            chime = ProceduralAudio.Chime();
            impact = ProceduralAudio.Impact();
            whoosh = ProceduralAudio.Whoosh();

            race.Player.Craft.Impact += (strength, _) =>
            {
                // A 0.15 s cooldown stops bursts of contacts from stacking sounds; strength 10
                // plays at 0.4 volume, with the range clamped to 0.25..1.
                if (impactCooldown > 0f) return;
                impactCooldown = 0.15f;
                sfx.PlayOneShot(impact, Mathf.Clamp(strength / 25f, 0.25f, 1f));
            };

            var playerBody = race.Player.Craft.Body;
            foreach (var racer in race.Racers)
            {
                var engine = racer.Craft.gameObject.AddComponent<EngineAudio>();
                engine.Init(racer.Craft, racer.IsPlayer, listener, playerBody);
            }
        }

        void Update()
        {
            if (race == null) return;
            impactCooldown -= Time.deltaTime;

            if (race.Phase == RacePhase.Countdown)
            {
                int count = Mathf.CeilToInt(race.CountdownRemaining);
                // Beeps only when the whole-second count changes to 3, 2 or 1.
                if (count != lastCount && count <= 3 && count >= 1) sfx.PlayOneShot(beepLow, 0.7f);
                lastCount = count;
            }
            else if (lastCount > 0)
            {
                sfx.PlayOneShot(beepHigh, 0.8f);
                lastCount = 0;
            }

            var player = race.Player;
            if (player.Lap > lastLap)
            {
                // No chime when going from 0 to the first lap, only on later line crossings, e.g.
                // lap 1 to 2.
                if (lastLap >= 1) sfx.PlayOneShot(chime, 0.7f);
                lastLap = player.Lap;
            }
            // A rise of more than 0.5 since last frame is taken as a new pad hit.
            if (race.BoostPadFlash > lastPadFlash + 0.5f) sfx.PlayOneShot(whoosh, 0.9f);
            lastPadFlash = race.BoostPadFlash;

            float targetRain = race.Track[player.Index].Zone switch
            {
                TrackZone.Avenue => 0.5f,
                TrackZone.Alley => 0.62f,
                _ => 0.36f
            };
            targetRain *= GameSettings.Current.RainVolume;
            // Rain changes at 0.3 volume per second, so zone transitions fade rather than jump.
            rain.volume = Mathf.MoveTowards(rain.volume, targetRain, Time.deltaTime * 0.3f);
            sfx.volume = GameSettings.Current.EffectsVolume;
        }
    }
}

/*
 * Records a trailer as numbered JPG frames plus a WAV file when the game is launched with the
 * trailer flag. Begin locks records, hides the menu and HUD, hands the player craft to an AI and
 * starts the Run coroutine. Run waits 4 s, starts an audio tap and then grabs a frame at the end
 * of every rendered frame. About 5 s into recording it starts the race, and it stops 40.5 s after
 * that. Frames are read back from the GPU asynchronously and encoded on worker threads, with
 * pendingWrites counting outstanding jobs so the WAV is written and the app quits only after every
 * frame is on disk. During racing, LateUpdate steps through the cut list and places the camera for
 * trackside and reverse shots, while OnGUI fades in the end card.
 */
using System.Collections;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace NeonRain
{
    /// <summary>
    /// Records the demo trailer: frames are written at 30 fps slots of real time, together with the
    /// listener's audio. The scripted director cuts between the chase camera, a staged trackside camera
    /// beside the road and a reverse camera ahead of the car, then ends on the logo card.
    /// Started from a -neonTrailer &lt;folder&gt; argument.
    /// </summary>
    public class TrailerCapture : MonoBehaviour
    {
        public const int Fps = 30;

        private enum Shot { Chase, Trackside, Reverse }

        // Hand-directed beats: each shot with the seconds it is held.
        private static readonly (Shot shot, float hold)[] Cuts =
        {
            (Shot.Chase,     7.5f),
            (Shot.Trackside, 1.8f),
            (Shot.Reverse,   3.5f),
            (Shot.Chase,     5.0f),
            (Shot.Trackside, 1.8f),
            (Shot.Chase,     4.0f),
            (Shot.Reverse,   3.5f),
            (Shot.Trackside, 1.8f),
            (Shot.Chase,     99f),
        };

        /// <summary>
        /// Measured in recorded seconds: 5 s of title screen, 36 s from the start of the countdown,
        /// then 4.5 s of end card, about 45.5 s or roughly 1365 frame slots in all.
        /// </summary>
        private const float IntroLength = 5f;
        private const float RaceLength = 36f;
        private const float EndCardLength = 4.5f;

        private string folder;
        private RaceManager race;
        private ChaseCamera chase;
        private TitleScreen title;
        private Camera cam;
        private ListenerTap tap;
        private RenderTexture grab;
        /// <summary>
        /// Changed from worker threads and readback callbacks, so it is only touched through
        /// Interlocked and Volatile.
        /// </summary>
        private int pendingWrites;
        private int dropped;
        private float recordStart = -1f;
        private int lastSlot = -1;
        private float raceStart = -1f;
        private int cut = -1;
        private float cutStart;
        private Shot shot;
        private Vector3 tracksidePos;
        /// <summary>
        /// Flips sign on every trackside or reverse cut, so those shots alternate between the two
        /// sides of the track.
        /// </summary>
        private float side = 1f;
        private float endCard;
        private GUIStyle logo, sub;

        private static readonly Color Cyan = new Color(0.25f, 0.95f, 1f);
        private static readonly Color Magenta = new Color(1f, 0.25f, 0.85f);
        private static readonly Color Orange = new Color(1f, 0.64f, 0.1f);
        private static readonly Color Dim = new Color(0.75f, 0.8f, 1f, 0.8f);

        public static bool Requested(out string dir)
        {
            dir = null;
            string[] args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] != "-neonTrailer") continue;
                dir = args[i + 1];
                return true;
            }
            return false;
        }

        public void Begin(string dir, RaceManager race, ChaseCamera chase, TitleScreen title, RaceHud hud)
        {
            folder = dir;
            this.race = race;
            this.chase = chase;
            this.title = title;
            cam = chase.GetComponent<Camera>();
            Directory.CreateDirectory(folder);
            // Old frames are removed so a shorter run does not leave stale numbered frames after
            // its own.
            foreach (string old in Directory.GetFiles(folder, "frame_*.jpg")) File.Delete(old);

            // Keep the recorded run out of the saved records, and hide the menu and the HUD.
            RaceManager.RecordsLocked = true;
            TitleScreen.MenuHidden = true;
            hud.enabled = false;

            // The recording drives itself: a seeded AI at top pace on a clear track.
            race.Player.Craft.Input = new AIDriver(race.Track, 1f, 0f, 99);

            // vSync off and a 60 fps target, so every 30 fps slot gets a rendered frame.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = 60;
            StartCoroutine(Run());
        }

        private IEnumerator Run()
        {
            yield return new WaitForSecondsRealtime(4f);                  // engine warm-up, no video
            tap = cam.gameObject.AddComponent<ListenerTap>();
            recordStart = Time.realtimeSinceStartup;
            while (true)
            {
                yield return new WaitForEndOfFrame();                     // scene and overlay are final
                float t = Time.realtimeSinceStartup - recordStart;
                if (raceStart < 0f && t >= IntroLength)
                {
                    raceStart = t;
                    title.StartRace(false);                               // the countdown begins here
                }
                // The tap stops before the loop exits, so the audio ends with the last grabbed
                // frame.
                if (raceStart >= 0f && t >= raceStart + RaceLength + EndCardLength)
                {
                    tap.Recording = false;
                    break;
                }
                Grab(t);
            }
            while (Volatile.Read(ref pendingWrites) > 0) yield return null;
            // Holds the lock on the sample buffer while it is written out.
            lock (tap.Samples) ListenerTap.WriteWav(Path.Combine(folder, "trailer_audio.wav"), tap.Samples, tap.Channels);
            Debug.Log($"[NeonRain] Trailer captured: {lastSlot + 1} frames at {Fps} fps ({dropped} dropped), {Screen.width}x{Screen.height} -> {folder}");
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }

        private void Grab(float t)
        {
            // Slots are 1/30 s of real time: at t = 1.05 the slot is 31, and if the last slot was
            // 29 one frame is counted as dropped. At 60 fps about every other rendered frame falls
            // in an already written slot and is skipped.
            int slot = Mathf.FloorToInt(t * Fps);
            if (slot <= lastSlot) return;                            // this frame slot is already written
            dropped += slot - lastSlot - 1;
            lastSlot = slot;

            // The capture texture is rebuilt whenever the screen size changes, so captures always
            // match the current resolution.
            if (grab == null || grab.width != Screen.width || grab.height != Screen.height)
            {
                if (grab != null) grab.Release();
                grab = new RenderTexture(Screen.width, Screen.height, 0, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB);
            }
            ScreenCapture.CaptureScreenshotIntoRenderTexture(grab);
            int w = grab.width, h = grab.height;
            // Where the render target's UVs start at the top, the rows are flipped once on the worker.
            bool flip = SystemInfo.graphicsUVStartsAtTop;
            string path = Path.Combine(folder, $"frame_{slot:00000}.jpg");
            // Counted before the request, so Run cannot see zero while a readback is still in
            // flight.
            Interlocked.Increment(ref pendingWrites);
            UnityEngine.Rendering.AsyncGPUReadback.Request(grab, 0, TextureFormat.RGBA32, req =>
            {
                if (req.hasError) { dropped++; Interlocked.Decrement(ref pendingWrites); return; }
                byte[] pixels = req.GetData<byte>(0).ToArray();
                Task.Run(() =>
                {
                    try
                    {
                        if (flip) FlipRows(pixels, w * 4, h);
                        File.WriteAllBytes(path, ImageConversion.EncodeArrayToJPG(pixels, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB, (uint)w, (uint)h, 0, 92));
                    }
                    finally { Interlocked.Decrement(ref pendingWrites); }
                });
            });
        }

        private static void FlipRows(byte[] px, int stride, int rows)
        {
            byte[] row = new byte[stride];
            // Swaps rows from the outside in through a single row buffer; with an odd row count
            // the middle row stays in place.
            for (int a = 0, b = rows - 1; a < b; a++, b--)
            {
                System.Buffer.BlockCopy(px, a * stride, row, 0, stride);
                System.Buffer.BlockCopy(px, b * stride, px, a * stride, stride);
                System.Buffer.BlockCopy(row, 0, px, b * stride, stride);
            }
        }

        private void LateUpdate()
        {
            // Does nothing before the race starts or during the countdown, so the chase camera
            // frames the countdown.
            if (raceStart < 0f || race.Phase == RacePhase.Countdown) return;
            float t = Time.realtimeSinceStartup - recordStart;
            // Fades the end card from 0 to 1 over the 1.2 s after the race segment ends.
            endCard = Mathf.Clamp01((t - raceStart - RaceLength) / 1.2f);
            if (race.Phase == RacePhase.Racing)
            {
                // The first cut needs no Enter call: the shot field starts as Chase, the first
                // entry in the list. Later cuts switch once their hold has passed, so eight
                // switches come after about 28.9 s of racing.
                if (cut < 0) { cut = 0; cutStart = t; }
                else if (cut < Cuts.Length - 1 && t - cutStart >= Cuts[cut].hold)
                {
                    cut++;
                    cutStart = t;
                    Enter(Cuts[cut].shot);
                }
            }

            RacerState me = race.Player;
            Transform body = me.Craft.transform;
            switch (shot)
            {
                case Shot.Trackside:
                {
                    // Fixed trackside position, panning to follow the craft.
                    Quaternion look = Quaternion.LookRotation((body.position + Vector3.up * 0.4f) - tracksidePos, Vector3.up);
                    // The position stays fixed; only the aim eases toward the craft, with a blend
                    // of about 0.21 per frame at 60 fps.
                    cam.transform.SetPositionAndRotation(tracksidePos, Quaternion.Slerp(cam.transform.rotation, look, 1f - Mathf.Exp(-14f * Time.deltaTime)));
                    cam.fieldOfView = 48f;
                    break;
                }
                case Shot.Reverse:
                {
                    // Backing up down the track ahead of the car.
                    TrackFrame at = race.Track[me.Index];
                    // Rebuilt from the craft every frame, 9 ahead along the track, 1.4 up and 1.2
                    // to the current side, so the camera moves with the car while looking back at
                    // it.
                    Vector3 p = body.position + at.Forward * 9f + at.Up * 1.4f + at.Right * (side * 1.2f);
                    cam.transform.SetPositionAndRotation(p, Quaternion.LookRotation((body.position + at.Up * 0.5f) - p, at.Up));
                    cam.fieldOfView = 58f;
                    break;
                }
            }
        }

        private void Enter(Shot next)
        {
            shot = next;
            // The chase camera is disabled outside chase shots so its LateUpdate does not
            // overwrite this camera placement.
            chase.enabled = (next == Shot.Chase);
            if (next == Shot.Chase)
            {
                // Snapping avoids a visible glide from the previous shot's camera position back
                // behind the craft.
                chase.Snap();
                return;
            }
            side = -side;                                            // alternate sides on each cut
            if (next == Shot.Trackside)
            {
                // Stage the camera at the track's edge ahead of the car, looking back at it.
                RacerState me = race.Player;
                // Looks at least 25 ahead, or 0.9 s of travel at speed: at 50 per second the
                // camera is staged 45 ahead.
                TrackFrame at = race.Track.FrameAt(race.Track[me.Index].Distance + Mathf.Max(25f, me.Craft.ForwardSpeed * 0.9f));
                tracksidePos = at.Lateral(side * (at.HalfWidth - 0.8f), 1.3f);
                // Aims straight at the craft at once, so the eased pan in LateUpdate starts from
                // the right direction and not from the previous shot.
                cam.transform.rotation = Quaternion.LookRotation(me.Craft.transform.position - tracksidePos, Vector3.up);
            }
        }

        private void OnGUI()
        {
            if (endCard <= 0f) return;
            GUI.depth = -10;                                         // above the HUD and the countdown overlay
            // Lays out against a 1080-high canvas: at 3840x2160 the scale is 2 and the usable
            // width is 1920.
            float s = Screen.height / 1080f;
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
            float w = Screen.width / s;
            if (logo == null)
            {
                logo = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 150, alignment = TextAnchor.MiddleCenter });
                sub = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 30, alignment = TextAnchor.MiddleCenter });
            }
            NeonGui.Box(new Rect(0f, 0f, w, 1080f), new Color(0.02f, 0.01f, 0.05f, 0.82f * endCard));
            Color c = new Color(1f, 1f, 1f, endCard);
            float gap = logo.CalcSize(new GUIContent("NEON")).x + 50f;
            float rainW = logo.CalcSize(new GUIContent("RAIN")).x;
            // Centres NEON, a 50-unit gap and RAIN as a single group.
            float x0 = (w - gap - rainW) * 0.5f;
            // Multiplying by the white colour c only scales alpha, so every element fades in with
            // the end card.
            NeonGui.Glow(new Rect(x0, 380f, gap, 200f), "NEON", logo, Cyan * c);
            NeonGui.Glow(new Rect(x0 + gap, 380f, rainW, 200f), "RAIN", logo, Magenta * c);
            NeonGui.Text(new Rect(0f, 590f, w, 50f), "ANTI-GRAV STREET RACING", sub, Dim * c);
            NeonGui.Text(new Rect(0f, 660f, w, 50f), "DEMO OUT NOW ON WINDOWS", sub, Cyan * c);
            NeonGui.Text(new Rect(0f, 715f, w, 50f), "FULL RELEASE COMING SOON", sub, Orange * c);
        }

        private void OnDestroy()
        {
            // Puts the menu flag back and frees the capture texture when the recorder is
            // destroyed.
            TitleScreen.MenuHidden = false;
            if (grab != null) grab.Release();
        }
    }
}

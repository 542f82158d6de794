/*
 * Generates a city around a track spline from one seeded random stream, so the same seed and call
 * order give the same city. Build runs ground, trackside buildings and cables, a filler grid, a
 * distant skyline, then flushes both batch sets and turns the queued light requests into point
 * lights. Trackside and filler placement share a clearance record: each placed footprint is
 * registered, so later buildings avoid earlier ones and the track. Geometry is split between a
 * shadow-casting batch set and an unlit, shadowless one for neon, screens and sign backings. Flag
 * pole tips are collected in a public list for use after Build.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace NeonRain
{
	/// <summary>
	/// Builds the city along and around the rail corridor. Each building appends to shared
	/// per-material MeshBatches in world space. Neon light requests near the track become HDRP lights.
	/// </summary>
	public class CityBuilder
	{
		const float FacadeUvMeters = 32f; // world metres per texture repeat

		readonly TrackSpline track;
		readonly WorldMaterials mats;
		/// <summary>
		/// Every random draw comes from this one stream, so adding, removing or reordering any draw
		/// shifts every building generated after it.
		/// </summary>
		readonly System.Random rng;
		readonly Transform root;
		readonly BatchSet batches;
		readonly BatchSet unlitBatches;
		/// <summary>
		/// Trackside buildings are registered here before the filler grid runs, so filler sites
		/// that overlap them or the corridor are rejected.
		/// </summary>
		readonly TrackClearance clearance;
		/// <summary>
		/// Filled while geometry is generated and consumed in insertion order by SpawnLights;
		/// earlier requests win when spacing or the cap forces a choice.
		/// </summary>
		readonly List<(Vector3 pos, Color color, float lumens, float range)> lightRequests
			= new List<(Vector3, Color, float, float)>();
		const int MaxNeonLights = 240;

		/// <summary>
		/// Filled only by DecorateFacade for slum flag poles, so it is complete only after Build
		/// returns.
		/// </summary>
		public readonly List<FlagMount> FlagMounts = new List<FlagMount>();

		public CityBuilder(TrackSpline track, WorldMaterials mats, Transform parent, int seed)
		{
			this.track = track;
			this.mats = mats;
			rng = new System.Random(seed);
			root = new GameObject("City").transform;
			root.SetParent(parent, false);
			// Solid architecture and metal go here and cast shadows; emissive neon and screens go
			// to unlitBatches, which casts none.
			batches = new BatchSet(root, "City", castShadows: true);
			unlitBatches = new BatchSet(root, "Neon", castShadows: false);
			clearance = new TrackClearance(track);
		}

		/// <summary>
		/// The order matters: trackside must run before the filler grid so clearance already holds
		/// the street buildings, and both flushes must follow all geometry before lights are
		/// spawned.
		/// </summary>
		public void Build()
		{
			BuildGround();
			BuildTrackside();
			BuildFillerGrid();
			BuildSkyline();
			batches.FlushAll();
			unlitBatches.FlushAll();
			SpawnLights();
		}

		/// <summary>
		/// NextDouble is in [0, 1), so the result runs from a toward b; when a &gt; b it still
		/// lands between them, which several callers rely on when their bounds can cross.
		/// </summary>
		float Range(float a, float b) { return Mathf.Lerp(a, b, (float)rng.NextDouble()); }
		bool Chance(double p) { return rng.NextDouble() < p; }

		// ---------- terrain ----------

		void BuildGround()
		{
			// 6200 m floor under the whole city grid.
			var mb = new MeshBuilder();
			// With a 400 m step, x and z each take 16 values from -2600 to 3400, so the tiles
			// cover -2600 to 3800 on each axis.
			float min = -2600f, max = 3600f;
			float step = 400f;
			for (float x = min; x < max; x += step)
				for (float z = min; z < max; z += step)
				{
					// The floor sits just below y = 0, where building bases start.
					Vector3 a = new Vector3(x, -0.12f, z), b = new Vector3(x, -0.12f, z + step);
					Vector3 c = new Vector3(x + step, -0.12f, z + step), d = new Vector3(x + step, -0.12f, z);
					// UVs are world XZ divided by 8, so the ground texture repeats every 8 m and
					// stays continuous across tile seams.
					mb.AddQuad(a, b, c, d,
						new Vector2(x, z) / 8f, new Vector2(x, z + step) / 8f,
						new Vector2(x + step, z + step) / 8f, new Vector2(x + step, z) / 8f, Vector3.up);
				}
			mb.Emit(root, "Ground", mats.Ground, castShadows: false);
		}

		// ---------- trackside buildings (both lines of the street) ----------

		void BuildTrackside()
		{
			// Runs twice, side = -1 then side = 1, one row of buildings on each side of the track.
			for (int side = -1; side <= 1; side += 2)
			{
				// A random start offset of 0 to 10 m keeps the two sides from lining up.
				float s = Range(0f, 10f);
				while (s < track.Length)
				{
					TrackFrame f = track.FrameAt(s);
					float frontage = f.Zone == TrackZone.Slum ? Range(14f, 30f)
						: f.Zone == TrackZone.Alley ? Range(7f, 15f) : Range(18f, 40f);
					PlaceTracksideBuilding(f, side, frontage);
					// The cursor advances even when the building is rejected for clearance, so a
					// blocked stretch just leaves a gap.
					s += frontage + Range(0.5f, 3f);
				}
			}
			BuildCables();
		}

		void PlaceTracksideBuilding(TrackFrame f, int side, float frontage)
		{
			float setback, depth, height;
			if (f.Zone == TrackZone.Alley) { setback = Range(1.5f, 3f); depth = Range(10f, 20f); height = Range(14f, 48f); }
			else if (f.Zone == TrackZone.Slum) { setback = Range(5f, 10f); depth = Range(16f, 30f); height = Chance(0.25) ? Range(80f, 160f) : Range(22f, 70f); }
			else
			{
				// Corporate towers loom above; ground levels get modest boxes.
				setback = Range(10f, 45f); depth = Range(18f, 36f);
				// Half the corporate buildings rise at least 25 m above the track height, the rest
				// stay under it. For a track at y = 40, tall ones get 65 to 190 m and low ones 12
				// to 34 m; the Max keeps a low track from giving an upper bound below 14.
				height = Chance(0.5) ? Range(f.Position.y + 25f, 190f) : Range(12f, Mathf.Max(14f, f.Position.y - 6f));
			}

			// Forward is flattened so buildings stay upright where the track climbs or banks.
			Vector3 fwd = Vector3.ProjectOnPlane(f.Forward, Vector3.up).normalized;
			// Cross(up, fwd) is the right-hand horizontal, so side = 1 pushes outward to the right
			// and side = -1 to the left.
			Vector3 outward = Vector3.Cross(Vector3.up, fwd).normalized * side;
			Vector3 rail = f.Position + f.Right * (side * f.HalfWidth);
			// The centre is dropped to ground level and pushed out so the street wall stands
			// exactly setback metres beyond the rail edge.
			Vector3 center = new Vector3(rail.x, 0, rail.z) + outward * (setback + depth * 0.5f);

			// Half the footprint diagonal gives a circle that encloses the box, e.g. 30 by 16
			// gives sqrt(1156) / 2 = 17 m.
			float radius = Mathf.Sqrt(frontage * frontage + depth * depth) * 0.5f;
			// With local z along the track, the size passed below is (depth, height, frontage): x
			// across the street, z along it.
			Quaternion rot = Quaternion.LookRotation(fwd, Vector3.up);
			// Skip boxes whose footprint would intrude on the track corridor.
			if (!clearance.IsBoxClear(center, fwd, frontage * 0.5f, depth * 0.5f, 1.2f)) return;

			Material facade = mats.Facades[rng.Next(mats.Facades.Length)];
			// The building is registered in clearance only after it is added, so it blocks later
			// placements but not its own test.
			AddBuilding(center, rot, new Vector3(depth, height, frontage), facade);
			clearance.AddBuilding(center, radius);

			// Decorate the street-facing wall.
			Vector3 facadeBottom = center - outward * (depth * 0.5f);
			// The street wall faces back toward the track, so signs and shopfronts are built along
			// -outward.
			Vector3 normal = -outward;
			DecorateFacade(facadeBottom, normal, fwd, frontage, height, f, side);
		}

		void AddBuilding(Vector3 center, Quaternion rot, Vector3 size, Material facade)
		{
			// Offsets move in eighths of a repeat, giving 64 choices, so adjacent buildings with
			// the same facade don't show aligned windows.
			Vector2 uvOffset = new Vector2(rng.Next(8) / 8f, rng.Next(8) / 8f);
			batches.For(facade).AddBox(center + Vector3.up * (size.y * 0.5f), rot, size,
				FacadeUvMeters, bottom: false, uvOffset);

			// Crown detail: 0-3 boxes on the roof.
			int crown = rng.Next(0, 4);
			// Next(0, 4) excludes 4, giving 0 to 3 rooftop boxes.
			for (int i = 0; i < crown; i++)
			{
				// Crown boxes are kept within the central 70% of the roof in both axes.
				Vector3 local = new Vector3(Range(-0.35f, 0.35f) * size.x, 0, Range(-0.35f, 0.35f) * size.z);
				Vector3 s = new Vector3(Range(1.5f, 5f), Range(1f, 4f), Range(1.5f, 5f));
				// Each crown box is lifted by half its own height so it sits on the roof surface.
				batches.For(mats.Metal).AddBox(center + rot * local + Vector3.up * (size.y + s.y * 0.5f), rot, s, 4f);
			}
			// Roof cap band.
			batches.For(mats.Metal).AddBox(center + Vector3.up * (size.y + 0.25f), rot,
				new Vector3(size.x + 0.6f, 0.5f, size.z + 0.6f), 2f, true);

			// Vertical neon rail trim on tall buildings.
			if (size.y > 60f && Chance(0.3))
			{
				Material trim = Chance(0.5) ? mats.RailCyan : mats.RailMagenta;
				MeshBuilder tb = unlitBatches.For(trim);
				// The trim sits 0.1 m outside each wall so it does not coincide with the facade
				// surface.
				float hx = size.x * 0.5f + 0.1f, hz = size.z * 0.5f + 0.1f;
				float start = Range(0.1f, 0.5f) * size.y;
				var corners = new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) };
				foreach (var (cx, cz) in corners)
				{
					Vector3 c = center + rot * new Vector3(cx * hx, 0, cz * hz);
					// Each post is centred between its start height and the roof, giving a box of
					// height size.y - start; with start = 0.3 * 100 the post spans 30 to 100 m.
					tb.AddBox(c + Vector3.up * ((start + size.y) * 0.5f), rot,
						new Vector3(0.3f, size.y - start, 0.3f), 1f, true);
				}
				// One horizontal band to make it read as a lit cage.
				tb.AddBox(center + Vector3.up * (size.y - 1.5f), rot, new Vector3(size.x + 0.3f, 0.25f, size.z + 0.3f), 1f, true);
			}

			// Beacon antenna on the biggest towers.
			if (size.y > 90f && Chance(0.6))
			{
				Vector3 baseTop = center + Vector3.up * size.y;
				float len = Range(10, 30);
				batches.For(mats.Metal).AddBeam(baseTop, baseTop + Vector3.up * len, 0.6f, Vector3.forward);
				// The beacon box sits just above the antenna tip, in the unlit set so it glows.
				unlitBatches.For(mats.Beacon).AddBox(baseTop + Vector3.up * (len + 0.6f), rot,
					Vector3.one * 1.4f, 1f, true);
			}
		}

		void DecorateFacade(Vector3 facadeBottom, Vector3 normal, Vector3 along, float frontage,
							float height, TrackFrame f, int side)
		{
			// Alley walls get smaller letters, more blade signs and pipe clutter but no video
			// screens; Skyway walls get no shopfronts, banners or blades.
			bool cheap = f.Zone == TrackZone.Alley;

			// Shopfront display strip along the ground floor.
			if (f.Zone != TrackZone.Skyway)
				AddShopfronts(facadeBottom, normal, along, frontage);

			// Horizontal banner high on the wall.
			if (f.Zone != TrackZone.Skyway && Chance(cheap ? 0.8 : 0.65))
			{
				float letter = cheap ? Range(0.7f, 1.0f) : Range(1.1f, 1.8f);
				// Banner text is fitted to 85% of the frontage. For frontage 20 and letter 1.5:
				// (17 - 1.8) / 1.02 = 14.9, floored to 14, plus 1 gives 15 characters.
				int maxChars = MaxHorizontalChars(frontage * 0.85f, letter);
				if (maxChars >= 3)
				{
					string word = GlyphAtlas.Pick(GlyphAtlas.BannerWords, maxChars, rng);
					float baseHeight = Range(4.8f, 5.8f); // above the fence/door line
					AddSignPanel(facadeBottom + normal * 0.25f + Vector3.up * baseHeight,
						normal, Vector3.up, word, letter);
				}
			}

			// Vertical blade signs hanging off the wall.
			int blades = cheap ? rng.Next(1, 4) : rng.Next(0, 3);
			// The blade count is drawn before Skyway zeroes it, so the random stream advances the
			// same way in every zone.
			if (f.Zone == TrackZone.Skyway) blades = 0;
			for (int i = 0; i < blades; i++)
			{
				float u = Range(-0.4f, 0.4f) * frontage;
				float letter = cheap ? Range(0.65f, 0.9f) : Range(1.0f, 1.6f);
				// The blade must fit under min(height - 6, cap). For a 40 m building with letter
				// 1.2: min(34, 26) = 26, (26 - 0.6) / 1.38 = 18.4, so 18, later capped to 7.
				int maxChars = Mathf.FloorToInt((Mathf.Min(height - 6f, cheap ? 12f : 26f) - letter * 0.5f)
					/ (letter * VerticalAdvance));
				if (maxChars < 3) continue;
				string word = GlyphAtlas.Pick(GlyphAtlas.VerticalWords, Mathf.Min(maxChars, cheap ? 6 : 7), rng);
				float bladeLen = BladeHeight(word.Length, letter);
				// The inner Max keeps the upper bound at least 5, so a tall blade on a short wall
				// mounts at 5 m instead of producing a range that runs downward.
				float mountY = Range(5f, Mathf.Max(5f, Mathf.Min(height - bladeLen - 1f, cheap ? 14f : 30f)));
				// Blades stand 0.8 to 1.6 m off the wall, which the 1.8 m braces in AddBladeSign
				// reach back across.
				Vector3 mount = facadeBottom + along * u + normal * Range(0.8f, 1.6f) + Vector3.up * mountY;
				AddBladeSign(mount, normal, along, word, letter);
			}

			// Flag poles for deliberate pickups.
			if (f.Zone == TrackZone.Slum && height > 14f && Chance(0.3))
			{
				// Because height exceeds 14, the upper mount bound is above 11, so poles mount 8 m
				// up or higher.
				Vector3 poleBase = facadeBottom + along * Range(-0.35f, 0.35f) * frontage + Vector3.up * Range(8f, Mathf.Min(height - 3f, 14f));
				// The pole leans outward and upward; normalising makes its length 3.4 m whatever
				// the tilt.
				Vector3 tip = poleBase + (normal + Vector3.up * 0.55f).normalized * 3.4f;
				batches.For(mats.Metal).AddBeam(poleBase, tip, 0.09f, Vector3.up);
				// The flag flies one way or the other along the wall, chosen at random.
				FlagMounts.Add(new FlagMount { Hoist = tip, Fly = Chance(0.5) ? along : -along, Scale = 1f });
			}

			// Vertical video-screen billboards on tall tower walls.
			if (f.Zone != TrackZone.Alley && height > 40f && Chance(0.45))
			{
				float w = Mathf.Min(frontage * 0.8f, Range(10f, 26f));
				float h = w * Range(0.55f, 1.6f);
				// The screen's lower edge stays above the track height and at least 12 m up; if
				// the wall is too short for that, Range returns a value between the crossed
				// bounds.
				float yCenter = Range(Mathf.Max(f.Position.y, 12f) + h * 0.5f, Mathf.Max(height - h * 0.5f - 2f, 20f));
				Vector3 c = facadeBottom + normal * 0.3f + Vector3.up * yCenter +
					along * Range(-0.2f, 0.2f) * frontage;
				Material screen = mats.Screens[rng.Next(mats.Screens.Length)];
				// The backing is 0.8 m larger than the screen on each axis and set 0.2 m behind
				// it, forming a border.
				unlitBatches.For(mats.SignBacking).AddBox(c - normal * 0.2f,
					Quaternion.LookRotation(normal), new Vector3(w + 0.8f, h + 0.8f, 0.4f), 2f, true);
				unlitBatches.For(screen).AddFacingQuad(c + normal * 0.02f, normal,
					Vector3.up, w, h, new Rect(0, 0, 1, 1));
				// The light sits 6 m in front of the screen so it washes the street.
				RequestLight(c + normal * 6f, ScreenTint(screen), 12000f, 40f);
			}

			// Pipe clutter on alley walls.
			if (cheap)
			{
				int pipes = rng.Next(0, 5);
				for (int i = 0; i < pipes; i++)
				{
					float u = Range(-0.45f, 0.45f) * frontage;
					float y = Range(3f, Mathf.Min(height - 2f, 20f));
					Vector3 c = facadeBottom + along * u + Vector3.up * y + normal * 0.45f;
					batches.For(mats.Metal).AddBox(c, Quaternion.LookRotation(normal),
						new Vector3(1f, 0.8f, 0.9f), 1f, true);
				}
				if (Chance(0.5))
				{
					// Standalone vertical conduit running the height of the wall.
					Vector3 c = facadeBottom + along * Range(-0.45f, 0.45f) * frontage + normal * 0.25f;
					batches.For(mats.Metal).AddBeam(c, c + Vector3.up * Mathf.Min(height, 30f), 0.25f, normal);
				}
			}
		}

		void AddShopfronts(Vector3 facadeBottom, Vector3 normal, Vector3 along, float frontage)
		{
			// Individual shop modules along the ground floor; glazed bays light the street.
			const float fascia = 2.1f;
			// Shops are about 6 m wide and there is always at least one: frontage 20 gives 3 shops
			// of 6.67 m.
			int shops = Mathf.Max(1, Mathf.RoundToInt(frontage / 6f));
			float w = frontage / shops;
			Quaternion facing = Quaternion.LookRotation(normal, Vector3.up);
			for (int i = 0; i < shops; i++)
			{
				float u = -frontage * 0.5f + w * (i + 0.5f);
				// The quad is centred 2.1 m up and is 4.2 m tall, so it spans ground to 4.2 m,
				// just under the awning at 4.35 m.
				Vector3 pos = facadeBottom + along * u + normal * 0.06f + Vector3.up * fascia;
				// 62% of shops get a lit kind 0 to 4; the rest get an unlit kind 5 to 7.
				int kind = Chance(0.62) ? rng.Next(5) : 5 + rng.Next(3);
				// The shopfront atlas is 4 columns by 2 rows; the small inset and reduced size
				// keep sampling inside one cell. Kind 6 maps to column 2, row 1, origin (0.503,
				// 0.503).
				Rect uv = new Rect((kind % 4) / 4f + 0.003f, (kind / 4) / 2f + 0.003f, 0.244f, 0.494f);
				unlitBatches.For(mats.Shopfront).AddFacingQuad(pos, normal, Vector3.up, w - 0.4f, 4.2f, uv);
				// Only kinds 0 to 4 get awnings and lights, which is also the valid index range of
				// ShopLight.
				if (kind < 5)
				{
					// Awning bracket above glazing.
					if (Chance(0.5))
					{
						Vector3 cap = facadeBottom + along * u + normal * 0.95f + Vector3.up * 4.35f;
						// The awning is tipped 12 degrees about its local x axis.
						Quaternion tilt = facing * Quaternion.Euler(-12f, 0, 0);
						batches.For(mats.Metal).AddBox(cap, tilt, new Vector3(w - 0.6f, 0.08f, 1.9f), 1f, true);
					}
					RequestLight(pos + normal * 1.6f - Vector3.up * 0.6f, ShopLight[kind], 1800f, 11f);
				}
			}
		}

		/// <summary>
		/// One colour per lit shopfront kind, indexed by kind 0 to 4.
		/// </summary>
		static readonly Color[] ShopLight =
		{
			new Color(1.0f, 0.7f, 0.4f), new Color(0.3f, 0.9f, 1.0f), new Color(1.0f, 0.3f, 0.8f),
			new Color(0.85f, 0.95f, 1.0f), new Color(1.0f, 0.15f, 0.1f),
		};

		Color ScreenTint(Material screen)
		{
			// Screens are tinted by the parity of their index in the screen array: odd indices
			// blue-cyan, even ones magenta.
			int i = System.Array.IndexOf(mats.Screens, screen);
			return i % 2 != 0 ? new Color(0.2f, 0.7f, 1f) : new Color(1f, 0.25f, 0.8f);
		}

		// ---------- sign helpers ----------
		// Horizontal text flows along -right (reads left->right given normal and up).
		// Vertical blade text reads top->bottom.

		const float HorizontalAdvance = 0.68f;
		const float VerticalAdvance = 1.15f;

		/// <summary>
		/// Inverts the panel-width formula in AddSignPanel, less a margin of 1.2 letters, to find
		/// how many characters fit in a width.
		/// </summary>
		static int MaxHorizontalChars(float width, float letter)
			=> Mathf.FloorToInt((width - letter * 1.2f) / (letter * HorizontalAdvance)) + 1;
		/// <summary>
		/// Five characters at letter 1.2 give 4 * 1.2 * 1.15 + 1.92 = 7.44 m.
		/// </summary>
		static float BladeHeight(int chars, float letter)
			=> (chars - 1) * letter * VerticalAdvance + letter * 1.6f;

		void AddSignPanel(Vector3 center, Vector3 normal, Vector3 up, string text, float letter)
		{
			// One variant index selects both the glyph material and the light colour, so the cast
			// light matches the sign.
			int variant = mats.NeonIndex(rng);
			Material glyph = mats.Neon[variant];
			// Six characters at letter 1.5 give 5 * 1.02 + 2.1 = 7.2 m.
			float w = (text.Length - 1) * letter * HorizontalAdvance + letter * 1.4f;
			float h = letter * 1.7f;
			Quaternion rot = Quaternion.LookRotation(normal, up);

			// Dark backing plate (unlit dark mat) with bright border frame + glyphs: reads as
			// a neon sign panel at any hour.
			unlitBatches.For(mats.SignBacking).AddBox(center - normal * 0.08f, rot,
				new Vector3(w, h, 0.16f), 1f, true);
			MeshBuilder gb = unlitBatches.For(glyph);
			// The backing is centred 0.08 m behind with 0.16 m depth, so its front face is at
			// center; glyphs sit 5 mm in front of it.
			Vector3 onPlate = center + normal * 0.005f;
			AddText(gb, onPlate, normal, up, text, letter, horizontal: true);
			AddFrame(gb, onPlate, normal, up, Vector3.Cross(normal, up).normalized, w, h);
			// Longer text requests a brighter light: 250 lumens per character above a 2200 base.
			RequestLight(center + normal * 2.5f, mats.NeonColors[variant], 2200f + text.Length * 250f, 14f);
		}

		void AddBladeSign(Vector3 mount, Vector3 facadeNormal, Vector3 along, string word, float letter)
		{
			int variant = mats.NeonIndex(rng);
			Material glyph = mats.Neon[variant];
			float w = letter * 1.25f;
			float h = BladeHeight(word.Length, letter);
			Vector3 center = mount + Vector3.up * (h * 0.5f);
			// With local z along the wall, the 0.22 m thickness runs along the facade and the
			// blade's width sticks out from it.
			Quaternion rot = Quaternion.LookRotation(along, Vector3.up);

			unlitBatches.For(mats.SignBacking).AddBox(center, rot, new Vector3(w, h, 0.22f), 1f, true);
			// Two support braces back to the wall.
			batches.For(mats.Metal).AddBeam(center + Vector3.up * (h * 0.4f),
				center + Vector3.up * (h * 0.4f) - facadeNormal * 1.8f, 0.12f, Vector3.up);
			// Upper and lower braces run 1.8 m from the blade back toward the wall at 40% of the
			// half-height... at 0.4 of the full height above and below centre.
			batches.For(mats.Metal).AddBeam(center - Vector3.up * (h * 0.4f),
				center - Vector3.up * (h * 0.4f) - facadeNormal * 1.8f, 0.12f, Vector3.up);

			// Double-sided: readable from the approach and passing by.
			MeshBuilder gb = unlitBatches.For(glyph);
			// Both faces are drawn, one facing along the wall each way; 0.115 m puts the glyphs
			// just outside the 0.11 m half-thickness.
			for (int s = -1; s <= 1; s += 2)
			{
				Vector3 sideNormal = along * s;
				Vector3 onPlate = center + sideNormal * 0.115f;
				Vector3 right = Vector3.Cross(sideNormal, Vector3.up).normalized;
				AddText(gb, onPlate, sideNormal, Vector3.up, word, letter, horizontal: false);
				AddFrame(gb, onPlate, sideNormal, Vector3.up, right, w, h);
			}
			RequestLight(center + facadeNormal * 1.5f, mats.NeonColors[variant], 3000f + word.Length * 400f, 18f);
		}

		static void AddText(MeshBuilder mb, Vector3 center, Vector3 normal, Vector3 up, string text,
							float letter, bool horizontal)
		{
			// Source glyphs are ~0.75 of the atlas cell; scale quad so glyphs read at `letter`.
			float quad = letter / 0.75f;
			// Glyph quads are scaled up by 1 / 0.75, so letter 1.0 uses a 1.333 m quad.
			float advance = letter * (horizontal ? HorizontalAdvance : VerticalAdvance);
			// Horizontal text advances along Cross(normal, up); vertical text steps downward so it
			// reads top to bottom.
			Vector3 step = horizontal ? Vector3.Cross(normal, up).normalized : -up;
			// Starting half the total span back centres the string on center.
			Vector3 start = center - step * ((text.Length - 1) * advance * 0.5f);
			for (int i = 0; i < text.Length; i++)
			{
				int idx = GlyphAtlas.IndexOf(text[i]);
				// Characters missing from the atlas draw nothing but keep their slot, so spacing
				// is unchanged.
				if (idx < 0) continue;
				mb.AddFacingQuad(start + step * (i * advance), normal, up, quad, quad, GlyphAtlas.Cell(idx));
			}
		}

		static void AddFrame(MeshBuilder mb, Vector3 center, Vector3 normal, Vector3 up, Vector3 right,
							 float w, float h)
		{
			// Solid-white cell outlines glow through the bloom at night.
			Vector3 off = normal * 0.004f;
			// The four 0.07 m strips are inset by their own thickness and shortened by 0.1 m so
			// their corners do not overlap.
			float t = 0.07f;
			mb.AddFacingQuad(center + up * (h * 0.5f - t) + off, normal, up, w - 0.1f, t, GlyphAtlas.Solid);
			mb.AddFacingQuad(center - up * (h * 0.5f - t) + off, normal, up, w - 0.1f, t, GlyphAtlas.Solid);
			mb.AddFacingQuad(center + right * (w * 0.5f - t) + off, normal, up, t, h - 0.1f, GlyphAtlas.Solid);
			mb.AddFacingQuad(center - right * (w * 0.5f - t) + off, normal, up, t, h - 0.1f, GlyphAtlas.Solid);
		}

		void BuildCables()
		{
			// Sagging cables strung between buildings across alleys.
			for (float s = 0; s < track.Length; s += Range(6f, 16f))
			{
				TrackFrame f = track.FrameAt(s);
				if (f.Zone != TrackZone.Alley) continue;
				int cables = rng.Next(1, 4);
				for (int c = 0; c < cables; c++)
				{
					float h = Range(8f, 17f);
					// Anchor points a few metres outside the track edge.
					float off = f.HalfWidth + 3f;
					// Flat drops the lateral point's height, so h is measured from the ground
					// rather than from the track.
					Vector3 a = new Vector3(0, h, 0) + Flat(f.Lateral(-off, 0f)) + f.Forward * Range(-2f, 2f);
					Vector3 b = new Vector3(0, h + Range(-1.5f, 1.5f), 0) + Flat(f.Lateral(off, 0f)) + f.Forward * Range(-2f, 2f);
					float sag = Range(0.4f, 1.8f);
					int segs = 6;
					for (int i = 0; i < segs; i++)
					{
						float t0 = i / (float)segs, t1 = (i + 1) / (float)segs;
						// 4t(1 - t) is 0 at both anchors and 1 at t = 0.5, so the middle of the
						// cable drops by exactly sag; the 6 segments share endpoints.
						Vector3 p0 = Vector3.Lerp(a, b, t0) + Vector3.down * (sag * 4f * t0 * (1 - t0));
						Vector3 p1 = Vector3.Lerp(a, b, t1) + Vector3.down * (sag * 4f * t1 * (1 - t1));
						batches.For(mats.Metal).AddBeam(p0, p1, 0.05f, Vector3.up);
					}
				}
			}
		}

		static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0, v.z); }

		// ---------- coverage fill: everything outside the corridor belt ----------

		const float GridSpacing = 42f;

		void BuildFillerGrid()
		{
			// The grid covers x from -500 to 1400 and z from -450 to 1300; about 12% of cells are
			// skipped and the rest jittered by up to 6 m.
			for (float gx = -500f; gx < 1400f; gx += GridSpacing)
				for (float gz = -450f; gz < 1300f; gz += GridSpacing)
				{
					if (Chance(0.12)) continue;
					Vector3 c = new Vector3(gx + Range(-6f, 6f), 0, gz + Range(-6f, 6f));
					Vector3 size = new Vector3(Range(18f, 36f), 0, Range(18f, 36f));
					float radius = new Vector2(size.x, size.z).magnitude * 0.5f;
					if (!clearance.IsClear(c, radius, 8f, true)) continue;
					// Height is drawn only after clearance passes, so rejected sites consume fewer
					// draws.
					size.y = Chance(0.15) ? Range(90f, 220f) : Range(24f, 80f);
					// A yaw of up to 4 degrees either way breaks up the grid.
					Quaternion rot = Quaternion.Euler(0, Range(-4, 4), 0);
					AddBuilding(c, rot, size, mats.Facades[rng.Next(mats.Facades.Length)]);
					clearance.AddBuilding(c, radius);

					// Wall-mounted neon billboard on taller fill buildings.
					if (size.y > 60f && Chance(0.3))
					{
						Material screen = mats.Screens[rng.Next(mats.Screens.Length)];
						int dir = rng.Next(4);
						// dir picks one of the four walls; even values face along local z, so that
						// wall sits size.z / 2 out and is size.x wide.
						Vector3 n = rot * (Quaternion.Euler(0, dir * 90f, 0) * Vector3.forward);
						float wallLen = dir % 2 == 0 ? size.z : size.x;
						float w = (dir % 2 == 0 ? size.x : size.z) * 0.7f;
						float h = w * Range(0.6f, 1.4f);
						// Keeps the screen's top at least half its height below the roof and its
						// centre at least h above the ground.
						Vector3 pos = c + n * (wallLen * 0.5f + 0.05f) + Vector3.up * Range(h, size.y - h * 0.5f);
						unlitBatches.For(screen).AddFacingQuad(pos, n, Vector3.up, w, h, new Rect(0, 0, 1, 1));
					}
				}
		}

		void BuildSkyline()
		{
			// Distant cheap boxes in a ring well beyond the play area.
			Vector3 origin = new Vector3(450, 0, 380);
			// 320 cheap boxes lie 1000 to 2300 m from a fixed centre, well outside the filler
			// grid.
			for (int i = 0; i < 320; i++)
			{
				float angle = Range(0f, Mathf.PI * 2f);
				float dist = Range(1000f, 2300f);
				Vector3 c = origin + new Vector3(Mathf.Cos(angle) * dist, 0, Mathf.Sin(angle) * dist);
				Vector3 size = new Vector3(Range(30, 80), Range(120, 480), Range(30, 80));
				Quaternion rot = Quaternion.Euler(0, Range(0, 90), 0);
				AddBuilding(c, rot, size, mats.Facades[rng.Next(mats.Facades.Length)]);
				if (Chance(0.35))
				{
					// Billboard screen facing origin.
					Vector3 n = (origin - c).normalized; n.y = 0;
					Material screen = mats.Screens[rng.Next(mats.Screens.Length)];
					float w = Range(25, 50), h = w * Range(0.8f, 2f);
					// 0.72 of the larger side exceeds the footprint's half-diagonal, at most 0.707
					// of it, so the screen clears the box at any rotation.
					Vector3 pos = c + n * (Mathf.Max(size.x, size.z) * 0.72f) + Vector3.up * Range(size.y * 0.4f, size.y * 0.85f);
					unlitBatches.For(screen).AddFacingQuad(pos, n, Vector3.up, w, h, new Rect(0, 0, 1, 1));
				}
			}
		}

		// ---------- lights: screens/billboards + shop-window neon ----------

		void RequestLight(Vector3 pos, Color color, float lumens, float range)
		{
			// Only lights whose range reaches the track are kept.
			int idx = track.ClosestIndex(pos, -1, 50);
			// A request is kept only if the nearest track sample lies within the light's range;
			// range 14 means a squared distance of 196 or less.
			if ((track[idx].Position - pos).sqrMagnitude > range * range) return;
			lightRequests.Add((pos, color, lumens, range));
		}

		void SpawnLights()
		{
			var holder = new GameObject("NeonLights").transform;
			holder.SetParent(root, false);
			var placed = new List<Vector3>();
			// Take requests in order, keeping a minimum spacing, up to the cap.
			float sep = 9f;
			foreach (var r in lightRequests)
			{
				// Placement is greedy: a request is dropped if it is within 9 m of any already
				// placed light, and the loop stops at 240 lights.
				if (placed.Count >= MaxNeonLights) break;
				bool tooClose = false;
				foreach (var p in placed) if ((p - r.pos).sqrMagnitude < sep * sep) { tooClose = true; break; }
				if (tooClose) continue;
				placed.Add(r.pos);
				CreatePointLight(holder, r.pos, r.color, r.lumens, r.range);
			}
			Debug.Log($"[NeonRain] City: {lightRequests.Count} light requests, {placed.Count} lights placed.");
		}

		public static Light CreatePointLight(Transform parent, Vector3 pos, Color color, float lumens, float range, bool volumetric = true)
		{
			var go = new GameObject("NeonLight");
			go.transform.SetParent(parent, false);
			go.transform.position = pos;
			Light l = go.AddComponent<Light>();
			HDAdditionalLightData hd = go.GetOrAdd<HDAdditionalLightData>();
			l.type = LightType.Point;
			l.color = color;
			l.range = range;
			// Neon lights cast no shadows.
			l.shadows = LightShadows.None;
			// lumens -> candela for a point light (I = flux / 4pi).
			l.intensity = lumens / (4f * Mathf.PI);
			hd.affectsVolumetric = volumetric;
			hd.volumetricDimmer = 1.4f; // smog pools catch the glow
			return l;
		}
	}
}

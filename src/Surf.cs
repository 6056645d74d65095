/*
 * Builds and caches the surface materials used for hull, deck and structure faces. Each public
 * property passes a fixed key to Get, which returns a cached material or asks Build to make one.
 * Build either loads an imported texture set through Real, falling back to a procedural generator
 * when that set's color map is absent, or calls a generator directly. Each generator fills albedo,
 * height and mask pixel arrays with wrap-around noise and patterns, turns the height into a normal
 * map and passes them to Assemble. The hull generators share one lazily built panel layout and one
 * normal map.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WelraTo {
// Procedural surface materials: each surface gets tiling albedo, normal and metallic/smoothness
// mask textures built in code, or an imported texture set where one is present.
public static class Surf {
  public const float PanelTile = 4f;

  public static Material HullLight { get { return Get("hullLight"); } }
  public static Material HullDark { get { return Get("hullDark"); } }
  public static Material HullWarm { get { return Get("hullWarm"); } }
  public static Material Steel { get { return Get("steel"); } }
  public static Material Concrete { get { return Get("concrete"); } }
  public static Material Corrugated { get { return Get("corrugated"); } }
  public static Material Hazard { get { return Get("hazard"); } }
  public static Material Solar { get { return Get("solar"); } }
  public static Material Foil { get { return Get("foil"); } }
  public static Material Grate { get { return Get("grate"); } }
  public static Material Rubber { get { return Get("rubber"); } }
  public static Material Trim { get { return Get("trim"); } }
  public static Material Roof { get { return Get("roof"); } }
  /// <summary>
  /// Cache keyed by the strings the properties pass; a material is built on the first request for
  /// its key and reused afterwards.
  /// </summary>
  static readonly Dictionary<string, Material> lib = new Dictionary<string, Material>();
  static Material Get(string k) {
    // The null check also catches a cached Unity material that has since been destroyed, which
    // compares equal to null; that key is then rebuilt and the entry overwritten.
    if (lib.TryGetValue(k, out Material m) && m != null) return m;
    m = Build(k);
    lib[k] = m;
    return m;
  }

  static Material Build(string k) {
    // Keys that need an imported set try Real first and fall back to a procedural material when it
    // returns null. Hull colors differ only by base color, metallic, smoothness and seed, while
    // the panel layout stays the same.
    switch (k) {
      case "hullLight": return AddDetail(Hull(new Color(0.84f, 0.85f, 0.86f), 0.35f, 0.55f, 1), "Metal063", 2f);
      case "hullDark": {
          // The imported set is tinted differently depending on Mats.HD; the procedural fallback
          // uses one fixed darker color.
          var m = Mats.HD ? Real("Metal063", new Color(0.44f, 0.45f, 0.48f), 1f) : Real("Metal063", new Color(0.32f, 0.33f, 0.36f), 1f);
          if (m == null) return Hull(new Color(0.2f, 0.21f, 0.23f), 0.6f, 0.5f, 2);
          Mats.SetMaskRemap(m, 0.12f, 0.22f, 0.6f); return m;
        }
      // Warm orange hull.
      case "hullWarm": return AddDetail(Hull(new Color(0.78f, 0.45f, 0.26f), 0.4f, 0.45f, 3), "Metal063", 2f);
      case "steel": return AddDetail(Brushed(new Color(0.72f, 0.74f, 0.77f)), "Metal063", 1.5f);
      // Grey concrete deck.
      case "concrete": return Real("Concrete012", Color.white, 1f) ?? ConcreteMat();
      case "trim": {
          var m = Real("Metal063", Mats.HD ? new Color(0.8f, 0.81f, 0.84f) : new Color(0.55f, 0.56f, 0.6f), 2f);
          if (m == null) return Brushed(new Color(0.32f, 0.33f, 0.36f));
          Mats.SetMaskRemap(m, 0.85f, 0.3f, 0.72f); return m;
        }
      case "roof": return RoofMat();
      case "corrugated": return CorrugatedMat(new Color(0.62f, 0.64f, 0.66f));
      case "hazard": return HazardMat();
      case "solar": return SolarMat();
      case "foil": return FoilMat();
      case "grate": return GrateMat();
      // Matte near-black rubber.
      case "rubber": return Mats.Lit(new Color(0.06f, 0.06f, 0.065f), 0, 0.3f);
    }
    // Any key not matched above gets the same grey brushed material that trim falls back to.
    return Brushed(new Color(0.32f, 0.33f, 0.36f));
  }

  // A complete PBR set from disk: the tint param is applied to _BaseColor and _Color.
  public static Material Real(string set, Color tint, float tiling) {
    // The color map alone decides whether the set exists: with no `_Color` texture this returns
    // null. Missing normal or mask textures are passed on as null, and Assemble skips them.
    var albedo = Resources.Load<Texture2D>($"Textures/{set}_Color");
    if (albedo == null) return null;
    var m = Assemble(albedo, Resources.Load<Texture2D>($"Textures/{set}_NormalGL"),
                     Resources.Load<Texture2D>($"Textures/{set}_Mask"), 1f, set);
    m.SetColor("_BaseColor", tint);
    m.SetColor("_Color", tint);
    // Tiling is only written when it differs from 1, so a request for 1 leaves the material's
    // existing tiling alone.
    if (!Mathf.Approximately(tiling, 1f)) Mats.SetTiling(m, Vector2.one * tiling);
    return m;
  }
  // Adds a detail albedo/normal layer from an imported texture set.
  public static Material AddDetail(Material m, string set, float tiling) {
    var d = Resources.Load<Texture2D>($"Textures/{set}_Detail");
    // With no detail texture, or with no material, the input comes back unchanged. The detail
    // layer reuses the set's own `_NormalGL` map as its detail normal.
    if (d == null || m == null) return m;
    Mats.SetDetail(m, d, Resources.Load<Texture2D>($"Textures/{set}_NormalGL"), 1f, 0.8f, tiling);
    return m;
  }

  static Texture2D NewTex(int s, bool linear, string name) {
    // Always square, RGBA32 and mipmapped. Normal and mask maps are created linear, while albedo
    // uses sRGB. Repeat wrapping is needed because every generated pattern tiles.
    return new Texture2D(s, s, TextureFormat.RGBA32, true, linear) { wrapMode = TextureWrapMode.Repeat, anisoLevel = 6, filterMode = FilterMode.Trilinear, name = name };
  }
  // Tangent-space normal map from a tileable height field (Sobel-ish via central differences).
  static Texture2D NormalFromHeight(float[] h, int s, float strength, string name) {
    var n = NewTex(s, true, name);
    var px = new Color32[s * s];
    // Neighbours are read modulo s, so pixels on the border sample the opposite edge and the
    // normal map stays seamless. Slope is the left-minus-right and down-minus-up height difference
    // scaled by strength. For example, l=1, r=0 and strength 6 give (6,0,1), which normalizes to
    // (0.986,0,0.164) and is stored as bytes (253,127,148).
    for (int y = 0; y < s; y++) for (int x = 0; x < s; x++) {
        float l = h[y * s + ((x - 1 + s) % s)], r = h[y * s + ((x + 1) % s)];
        float d = h[((y - 1 + s) % s) * s + x], u = h[((y + 1) % s) * s + x];
        var v = new Vector3((l - r) * strength, (d - u) * strength, 1).normalized;
        // Each component is remapped from -1..1 to 0..255. A flat area therefore encodes as
        // (127,127,255).
        px[y * s + x] = new Color32((byte)((v.x * 0.5f + 0.5f) * 255), (byte)((v.y * 0.5f + 0.5f) * 255), (byte)((v.z * 0.5f + 0.5f) * 255), 255);
      }
    n.SetPixels32(px); n.Apply(true);
    return n;
  }

  // Tileable noise: bilinear blend of four shifted Perlin samples so the field wraps at 1.
  static float Tile(float x, float y, float f, float o) {
    // b, c and d sample the noise shifted back by one unit in x, y or both. At x=1, b takes the
    // same input that a takes at x=0, so the linear blends make the value at each edge equal the
    // value at the opposite edge.
    float a = Mathf.PerlinNoise(x * f + o, y * f + o), b = Mathf.PerlinNoise((x - 1) * f + o, y * f + o);
    float c = Mathf.PerlinNoise(x * f + o, (y - 1) * f + o), d = Mathf.PerlinNoise((x - 1) * f + o, (y - 1) * f + o);
    return Mathf.Lerp(Mathf.Lerp(a, b, x), Mathf.Lerp(c, d, x), y);
  }

  // Wraps baked albedo/normal/mask into a lit material (the mask packs M into .r and smoothness
  // into .a - Unity's Mask Map layout).
  static Material Assemble(Texture2D albedo, Texture2D normal, Texture2D mask, float bump, string name) {
    // The base color is white so the albedo texture sets the color on its own.
    var m = Mats.Lit(Color.white, 1f, 1f, albedo, null);
    m.name = name;
    if (normal != null) Mats.SetNormal(m, normal, bump);
    if (mask != null) Mats.SetMask(m, mask);
    else if (Mats.HD) m.SetFloat("_Metallic", 0);
    return m;
  }

  // =========================================================================================
  //  HULL PLATING - the backbone: subdivided angular panels, seams, micro-scratches
  // =========================================================================================

  static float[] panelH;       // raised plate height field
  static float[] panelTint;    // per-panel multiplicative tint
  /// <summary>
  /// Side length of panelH and panelTint. It is zero until EnsurePanels runs, and Rivet uses it for
  /// wrapping.
  /// </summary>
  static int panelSize;

  static void EnsurePanels() {
    // Runs only once; every later hull material reuses the same layout. The fixed seed makes that
    // layout the same on every run.
    if (panelH != null) return;
    int s = panelSize = 512;
    panelH = new float[s * s];
    panelTint = new float[s * s];
    var rnd = new System.Random(1234);
    // Recursive rectangular subdivision = angular cut panels.
    var leaves = new List<RectInt>();
    Split(new RectInt(0, 0, s, s), leaves, rnd, 0);
    foreach (var r in leaves) {
      // Each leaf panel gets a plate height of 0.75 to 1.0 and a tint of 0.9 to 1.04. About one
      // panel in eight, and only those wider and taller than 40 pixels, also gets a recessed inner
      // seam.
      float h = 0.75f + (float)rnd.NextDouble() * 0.25f;
      float tint = 0.9f + (float)rnd.NextDouble() * 0.14f;
      bool heavy = rnd.NextDouble() < 0.12 && r.width > 40 && r.height > 40;
      for (int y = r.yMin; y < r.yMax; y++)
        for (int x = r.xMin; x < r.xMax; x++) {
          // edge is the pixel's distance to the nearest side of its own panel, with 0 on the
          // border row.
          int dx = Mathf.Min(x - r.xMin, r.xMax - 1 - x), dy = Mathf.Min(y - r.yMin, r.yMax - 1 - y);
          int edge = Mathf.Min(dx, dy);
          // Bevel: seam channel at the plate edge, ramping up to the plate height.
          float ht = edge < 2 ? 0 : edge < 5 ? Mathf.Lerp(0.2f, h, (edge - 2) / 3f) : h;
          if (heavy && edge > 12 && edge < 15) ht -= 0.25f;   // bolt-down recess seam
          panelH[y * s + x] = ht;
          // The 0.55 seam tint doubles as a marker: Hull treats any tint below 0.6 as seam and
          // halves the smoothness there.
          panelTint[y * s + x] = edge < 2 ? 0.55f : tint;
        }
      // Rivet rows on big panels along the plate edge.
      if (r.width > 24 && r.height > 24) {
        // Rivets are 22 pixels apart and sit 8 to 9 pixels inside the panel edge. The side columns
        // begin one step below the top row so the corners are not riveted twice.
        int g = 22;
        // Rivets are added after the panel's own pixels are written; if they were added before,
        // the panel fill would overwrite them.
        for (int x = r.xMin + 9; x < r.xMax - 6; x += g) { Rivet(x, r.yMin + 8); Rivet(x, r.yMax - 9); }
        for (int y = r.yMin + 9 + g; y < r.yMax - 6 - g / 2; y += g) { Rivet(r.xMin + 8, y); Rivet(r.xMax - 9, y); }
      }
    }
  }

  static void Rivet(int cx, int cy) {
    int s = panelSize;
    for (int dy = -2; dy <= 2; dy++)
      for (int dx = -2; dx <= 2; dx++) {
        float d = Mathf.Sqrt(dx * dx + dy * dy);
        // Each rivet adds a cone-shaped bump of radius 2.4 pixels on top of the existing height.
        // It peaks at 0.288 in the centre, and a pixel 1 away gains 0.168. Indices wrap modulo the
        // texture size.
        if (d <= 2.4f) { panelH[((cy + dy + s) % s) * s + (cx + dx + s) % s] += (2.4f - d) * 0.12f; }
      }
  }

  static void Split(RectInt r, List<RectInt> outR, System.Random rnd, int depth) {
    bool wide = r.width > 90, tall = r.height > 90;
    // Splitting stops past depth 5, when neither side exceeds 90 pixels, or, below depth 1, at
    // random 18% of the time. Only depths 0 to 5 can split, so there are at most 64 leaves.
    if (depth > 5 || (!wide && !tall) || (depth > 1 && rnd.NextDouble() < 0.18)) { outR.Add(r); return; }
    // A rectangle that is only wide is cut vertically. One that is both wide and tall picks its
    // direction by coin flip.
    if (wide && (!tall || rnd.NextDouble() < 0.5)) {
      // The cut falls between 30% and 70% of the span, so a 91-pixel side yields pieces of at
      // least about 27 pixels.
      int cut = r.xMin + Mathf.RoundToInt(r.width * (0.3f + (float)rnd.NextDouble() * 0.4f));
      Split(new RectInt(r.xMin, r.yMin, cut - r.xMin, r.height), outR, rnd, depth + 1);
      Split(new RectInt(cut, r.yMin, r.xMax - cut, r.height), outR, rnd, depth + 1);
    } else {
      int cut = r.yMin + Mathf.RoundToInt(r.height * (0.3f + (float)rnd.NextDouble() * 0.4f));
      Split(new RectInt(r.xMin, r.yMin, r.width, cut - r.yMin), outR, rnd, depth + 1);
      Split(new RectInt(r.xMin, cut, r.width, r.yMax - cut), outR, rnd, depth + 1);
    }
  }

  // metallic 0..1, smooth = base smoothness (halved in the panel seams).
  static Material Hull(Color baseC, float metallic, float smooth, int seed) {
    EnsurePanels();
    int s = panelSize;
    // The normal map depends only on the shared panel heights, so one copy built with strength 6
    // serves every seed.
    if (hullNormal == null) hullNormal = NormalFromHeight(panelH, s, 6f, "hullN");
    var albedo = NewTex(s, false, "hullA" + seed);
    var mask = NewTex(s, true, "hullM" + seed);
    var pxA = new Color32[s * s];
    var pxM = new Color32[s * s];
    // The seed only offsets the noise sampling, so different hull colors get different mottling on
    // the same panels.
    float ox = seed * 17.3f;
    for (int y = 0; y < s; y++)
      for (int x = 0; x < s; x++) {
        int i = y * s + x;
        float u = x / (float)s, v = y / (float)s;
        float nz = Tile(u, v, 6, ox) * 0.6f + Tile(u, v, 24, ox + 5) * 0.4f;
        float tint = panelTint[i] * Mathf.Lerp(0.86f, 1.04f, nz);
        // faint wear flecks
        float scratch = Mathf.Clamp01(Tile(u * 0.25f, v * 4f, 8, ox + 40) - 0.55f) * 0.25f;
        var c = baseC * (tint - scratch);
        pxA[i] = new Color(c.r, c.g, c.b, 1f);
        // For example, smooth 0.35 and nz 0.5 give 0.35 × 0.9 = 0.315 on a plate and 0.1575 in a
        // seam.
        float sm = Mathf.Clamp01(smooth * Mathf.Lerp(0.65f, 1.15f, nz) * (panelTint[i] < 0.6f ? 0.5f : 1f));
        // Mask layout is metallic in r, 1 in g and b, and smoothness in a.
        pxM[i] = new Color(metallic, 1, 1, sm);
      }
    albedo.SetPixels32(pxA); albedo.Apply(true);
    mask.SetPixels32(pxM); mask.Apply(true);
    return Assemble(albedo, hullNormal, mask, 1f, "Hull" + seed);
  }
  static Texture2D hullNormal;

  // Dorsal/top face: raised deck blocks + seams.
  static Material RoofMat() {
    const int s = 512;
    float[] h = new float[s * s];
    var albedo = NewTex(s, false, "roofA");
    var mask = NewTex(s, true, "roofM");
    var pxA = new Color32[s * s];
    var pxM = new Color32[s * s];
    var rnd = new System.Random(77);
    // a few raised deck blocks
    var blocks = new List<RectInt>();
    // Five blocks, each 30 to 89 pixels on a side. Their origins stay below s-90, so every block
    // fits inside the texture without wrapping.
    for (int i = 0; i < 5; i++) blocks.Add(new RectInt(rnd.Next(s - 90), rnd.Next(s - 90), 30 + rnd.Next(60), 30 + rnd.Next(60)));
    for (int y = 0; y < s; y++)
      for (int x = 0; x < s; x++) {
        float u = x / (float)s, v = y / (float)s;
        // Seams are 5-pixel vertical lines every 128 pixels. They only depend on x, and 512 is a
        // multiple of 128, so they tile.
        bool seam = (x % 128) < 5;
        float nz = Tile(u, v, 3, 21) * 0.55f + Tile(u, v, 14, 22) * 0.3f + Tile(u, v, 60, 23) * 0.15f;
        float scratch = Mathf.Clamp01((Tile(u, v, 2, 30) - 0.58f) * 3f);
        // Every pixel checks all five blocks; overlapping blocks are counted once.
        bool block = false; foreach (var b in blocks) if (b.Contains(new Vector2Int(x, y))) { block = true; break; }
        float tint = Mathf.Lerp(0.88f, 1.03f, nz) - scratch * 0.16f + (seam ? 0.05f : 0) + (block ? -0.06f : 0);
        var c = new Color(0.66f, 0.66f, 0.64f) * tint;
        pxA[y * s + x] = new Color(c.r, c.g, c.b, 1f);
        h[y * s + x] = (seam ? 0.6f : 0) + nz * 0.15f + (block ? 0.25f : 0); // raised deck plates
        pxM[y * s + x] = new Color(0, 1, 1, Mathf.Lerp(0.16f, 0.3f, nz) + scratch * 0.1f);
      }
    albedo.SetPixels32(pxA); albedo.Apply(true); mask.SetPixels32(pxM); mask.Apply(true);
    return Assemble(albedo, NormalFromHeight(h, s, 2.5f, "roofN"), mask, 0.7f, "Roof");
  }

  // Sectional brushed plate satin - structure/engine face at slight angles still catches it.
  static Material Brushed(Color c) {
    int s = 256;
    float[] h = new float[s * s];
    var albedo = NewTex(s, false, "steelA");
    var mask = NewTex(s, true, "steelM");
    var pxA = new Color32[s * s];
    var pxM = new Color32[s * s];
    var rnd = new System.Random(5);
    float[] rows = new float[s];
    // One random value per row makes streaks that run along x. The fixed seed means every brushed
    // material shares the same grain and differs only in color.
    for (int y = 0; y < s; y++) rows[y] = (float)rnd.NextDouble();
    for (int y = 0; y < s; y++)
      for (int x = 0; x < s; x++) {
        float u = x / (float)s, v = y / (float)s;
        float b = rows[y] * 0.5f + Tile(u, v, 4, 3) * 0.5f;
        // Height varies only by row, so the left and right samples are equal and the normal tilts
        // only in y.
        h[y * s + x] = rows[y] * 0.3f;  // directional satin grain (washboard in tangent space)
        var cc = c * Mathf.Lerp(0.88f, 1.06f, b);
        pxA[y * s + x] = new Color(cc.r, cc.g, cc.b, 1f);
        pxM[y * s + x] = new Color(0.95f, 1, 1, Mathf.Lerp(0.55f, 0.82f, b));
      }
    albedo.SetPixels32(pxA); albedo.Apply(true);
    mask.SetPixels32(pxM); mask.Apply(true);
    // Every brushed material, including the steel, trim fallback and default cases, is named
    // "Steel".
    return Assemble(albedo, NormalFromHeight(h, s, 1.5f, "steelN"), mask, 0.4f, "Steel");
  }

  static Material ConcreteMat() {
    const int s = 512;
    float[] h = new float[s * s];
    var albedo = NewTex(s, false, "concA");
    var mask = NewTex(s, true, "concM");
    var pxA = new Color32[s * s];
    var pxM = new Color32[s * s];
    for (int y = 0; y < s; y++)
      for (int x = 0; x < s; x++) {
        float u = x / (float)s, v = y / (float)s;
        float nz = Tile(u, v, 5, 1) * 0.5f + Tile(u, v, 20, 2) * 0.3f + Tile(u, v, 70, 3) * 0.2f;
        // Joints are 2 pixels wide every 256 pixels on both axes. They are flat and darkened to a
        // 0.55 tint.
        bool expansionJoint = (x % 256) < 2 || (y % 256) < 2;
        // Stain starts where noise passes 0.55 and reaches full strength at about 0.883 because of
        // the ×3 scale.
        float stain = Mathf.Clamp01((Tile(u, v, 3, 9) - 0.55f) * 3f);
        h[y * s + x] = expansionJoint ? 0f : nz;
        float tint = expansionJoint ? 0.55f : Mathf.Lerp(0.85f, 1.05f, nz) - stain * 0.18f;
        var cc = new Color(0.6f, 0.6f, 0.58f) * tint;
        pxA[y * s + x] = new Color(cc.r, cc.g, cc.b, 1f);
        pxM[y * s + x] = new Color(0, 1, 1, 0.12f + stain * 0.15f);
      }
    albedo.SetPixels32(pxA); albedo.Apply(true); mask.SetPixels32(pxM); mask.Apply(true);
    return Assemble(albedo, NormalFromHeight(h, s, 3f, "concN"), mask, 0.8f, "Concrete");
  }

  static Material CorrugatedMat(Color c) {
    int s = 256;
    float[] h = new float[s * s];
    var albedo = NewTex(s, false, "corrA");
    var mask = NewTex(s, true, "corrM");
    var pxA = new Color32[s * s];
    var pxM = new Color32[s * s];
    for (int y = 0; y < s; y++)
      for (int x = 0; x < s; x++) {
        float u = x / (float)s, v = y / (float)s;
        // Sixteen whole sine periods across u keep the ridges continuous where the texture wraps.
        // Height varies only in x.
        float wave = Mathf.Sin(u * Mathf.PI * 2 * 16) * 0.5f + 0.5f;
        float scratch = Tile(u, v, 6, 4);
        h[y * s + x] = wave;
        var cc = c * Mathf.Lerp(0.82f, 1.03f, wave * 0.5f + scratch * 0.5f);
        pxA[y * s + x] = new Color(cc.r, cc.g, cc.b, 1f);
        pxM[y * s + x] = new Color(0.8f, 1, 1, 0.45f + scratch * 0.15f);
      }
    albedo.SetPixels32(pxA); albedo.Apply(true); mask.SetPixels32(pxM); mask.Apply(true);
    return Assemble(albedo, NormalFromHeight(h, s, 5f, "corrN"), mask, 1f, "Corrugated");
  }

  // Hazard stripes (structure frames, recycler jaws).
  static Material HazardMat() {
    const int s = 128;
    var albedo = NewTex(s, false, "hazA");
    var px = new Color32[s * s];
    for (int y = 0; y < s; y++)
      for (int x = 0; x < s; x++) {
        // Stripes run diagonally and flip every 32 steps of x+y, so the pattern repeats every 64.
        // Since 128 is a multiple of 64, the stripes line up at the wraps.
        bool yellow = (((x + y) / 32) % 2) == 0;
        float grain = Mathf.PerlinNoise(x * 0.1f, y * 0.1f) * 0.15f;
        var cC = yellow ? new Color(1f, 0.75f, 0.1f) * (0.92f - grain) : new Color(0.08f, 0.08f, 0.08f);
        px[y * s + x] = new Color(cC.r, cC.g, cC.b, 1f);
      }
    albedo.SetPixels32(px); albedo.Apply(true);
    // This is the only generated material without a normal or mask map; it goes straight to
    // Mats.Lit instead of Assemble.
    var m = Mats.Lit(Color.white, 0.1f, 0.35f, albedo, null); m.name = "Hazard";
    return m;
  }

  // Solar cell array: dark blue cells with silver grid bus.
  static Material SolarMat() {
    int s = 256;
    float[] h = new float[s * s];
    var albedo = NewTex(s, false, "solA");
    var mask = NewTex(s, true, "solM");
    var pxA = new Color32[s * s];
    var pxM = new Color32[s * s];
    for (int y = 0; y < s; y++)
      for (int x = 0; x < s; x++) {
        // Bus lines are 2 pixels wide every 32 pixels on both axes and raised to height 0.4. The
        // thinner cell lines fall on every eighth column only.
        bool bus = (x % 32) < 2 || (y % 32) < 2;
        bool cell = (x % 8) == 0;
        h[y * s + x] = bus ? 0.4f : 0f;
        var c = bus ? new Color(0.7f, 0.72f, 0.75f) : cell ? new Color(0.12f, 0.16f, 0.32f) : new Color(0.03f, 0.06f, 0.18f) * (0.9f + Mathf.PerlinNoise(x * 0.05f, y * 0.05f) * 0.3f);
        pxA[y * s + x] = new Color(c.r, c.g, c.b, 1f);
        // Grid bus satin metal, cells dark glossy
        pxM[y * s + x] = new Color(bus ? 0.9f : 0.3f, 1, 1, bus ? 0.6f : 0.93f);
      }
    albedo.SetPixels32(pxA); albedo.Apply(true); mask.SetPixels32(pxM); mask.Apply(true);
    return Assemble(albedo, NormalFromHeight(h, s, 2f, "solN"), mask, 0.6f, "Solar");
  }

  // Gold foil with scratches.
  static Material FoilMat() {
    int s = 256;
    float[] h = new float[s * s];
    var albedo = NewTex(s, false, "foilA");
    var mask = NewTex(s, true, "foilM");
    var pxA = new Color32[s * s];
    var pxM = new Color32[s * s];
    for (int y = 0; y < s; y++)
      for (int x = 0; x < s; x++) {
        float u = x / (float)s, v = y / (float)s;
        float nz = Tile(u, v, 12, 7) * 0.6f + Tile(u, v, 40, 8) * 0.4f;
        h[y * s + x] = nz;
        var c = new Color(0.95f, 0.72f, 0.28f) * Mathf.Lerp(0.75f, 1.1f, nz);
        pxA[y * s + x] = new Color(c.r, c.g, c.b, 1f);
        // Fully metallic everywhere, with smoothness rising with the same noise that shapes the
        // height.
        pxM[y * s + x] = new Color(1, 1, 1, Mathf.Lerp(0.6f, 0.9f, nz));
      }
    albedo.SetPixels32(pxA); albedo.Apply(true); mask.SetPixels32(pxM); mask.Apply(true);
    return Assemble(albedo, NormalFromHeight(h, s, 8f, "foilN"), mask, 1f, "Foil");
  }

  // Loading grate (yard structures): grey steel bars with dark gaps.
  static Material GrateMat() {
    int s = 128;
    float[] h = new float[s * s];
    var albedo = NewTex(s, false, "grateA");
    var px = new Color32[s * s];
    for (int y = 0; y < s; y++)
      for (int x = 0; x < s; x++) {
        // Bars are 3 pixels wide every 16 pixels on both axes. They have full height and the gaps
        // have zero, which with strength 4 gives sharp bar edges in the normal map.
        bool bar = (x % 16) < 3 || (y % 16) < 3;
        h[y * s + x] = bar ? 1f : 0f;
        var c = bar ? new Color(0.35f, 0.36f, 0.38f) : new Color(0.04f, 0.04f, 0.045f);
        px[y * s + x] = c;
      }
    albedo.SetPixels32(px); albedo.Apply(true);
    // No mask is passed, so metallic and smoothness are set on the material afterwards. Both
    // smoothness property names are written so either shader's property receives the value.
    var m = Assemble(albedo, NormalFromHeight(h, s, 4f, "grateN"), null, 1f, "Grate");
    m.SetFloat("_Metallic", 0.7f); m.SetFloat("_Smoothness", 0.4f); m.SetFloat("_Glossiness", 0.4f);
    return m;
  }
}
}

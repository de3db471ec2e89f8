/*
 * Declares every user setting of the add-on as BepInEx config entries, grouped into sections with
 * defaults and allowed ranges, and binds them all once in the constructor. Other code then reads
 * the public entries directly. ApplyPreset and ApplyPerfPreset overwrite whole groups of entries
 * as one batch and write the file once at the end. PushGlobals copies the current values into
 * global shader properties, packing each colour and its strength into a single four-component
 * value.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimCelShading
{
    /// <summary>
    /// Look presets, in the order of the Preset description.
    /// </summary>
    internal enum CelPreset { Anime, Painterly, CelClassic, Custom }

    /// <summary>
    /// All entries are readonly fields assigned only in the constructor, so the set of keys is
    /// fixed for the lifetime of the object. Only their values change afterwards.
    /// </summary>
    internal sealed class CelSettings
    {
        /// <summary>
        /// Number that ApplyPreset stores in PresetDataVersion; raising it makes Awake reapply the
        /// preset to older files.
        /// </summary>
        public const int CurrentPresetData = 6;
        /// <summary>
        /// Section headers for the config file. Several entries share the key "Enabled" (general,
        /// toon, outline, paint, colour), so the section is the only thing that tells them apart.
        /// </summary>
        private const string General = "1 - Geral";
        private const string Toon = "2 - Iluminacao Toon";
        private const string Outline_ = "3 - Contorno";
        private const string Paint_ = "4 - Pintura";
        private const string Color_ = "5 - Cores";
        private const string Perf_ = "8 - Desempenho";
        private const string Bench_ = "9 - Benchmark";

        /// <summary>
        /// Kept only so the preset methods can turn SaveOnConfigSet off while they write many
        /// entries, then call Save once.
        /// </summary>
        private readonly ConfigFile _cfg;

        public readonly ConfigEntry<bool> Enabled;
        /// <summary>
        /// Defaults to Anime. Only Anime, Painterly and CelClassic have values in ApplyPreset; any
        /// other value changes no look entries there.
        /// </summary>
        public readonly ConfigEntry<CelPreset> Preset;
        /// <summary>
        /// Starts at 0 in a new file, and ApplyPreset is the only code here that raises it.
        /// </summary>
        public readonly ConfigEntry<int> PresetDataVersion;
        public readonly ConfigEntry<KeyboardShortcut> ToggleKey;
        public readonly ConfigEntry<bool> SmoothTextures;
        public readonly ConfigEntry<bool> Diagnostics;

        /// <summary>
        /// The toon defaults below are exactly the values ApplyPreset writes for Anime, so a new
        /// file starts in the Anime look without a preset having been applied.
        /// </summary>
        public readonly ConfigEntry<bool> ToonLighting;
        public readonly ConfigEntry<bool> OverrideOtherLighting;
        public readonly ConfigEntry<float> ToonStrength;
        public readonly ConfigEntry<float> Threshold;
        public readonly ConfigEntry<float> Softness;
        public readonly ConfigEntry<float> ShadowSoftness;
        public readonly ConfigEntry<float> MidThreshold;
        public readonly ConfigEntry<float> MidLevel;
        public readonly ConfigEntry<Color> ShadowColor;
        public readonly ConfigEntry<float> ShadowFill;
        public readonly ConfigEntry<float> CastShadowFill;
        public readonly ConfigEntry<Color> LitTint;
        public readonly ConfigEntry<float> LitTintStrength;
        public readonly ConfigEntry<float> Specular;
        public readonly ConfigEntry<float> SpecularSize;
        public readonly ConfigEntry<float> Rim;
        public readonly ConfigEntry<float> RimWidth;
        public readonly ConfigEntry<float> RimDistance;

        /// <summary>
        /// Outline defaults also equal the Anime preset: colour (0.35, 0.30, 0.38), strength 0.7,
        /// width 1, depth 1, crease 0.5, fade 25 to 80.
        /// </summary>
        public readonly ConfigEntry<bool> Outline;
        public readonly ConfigEntry<Color> OutlineColor;
        public readonly ConfigEntry<float> OutlineStrength;
        public readonly ConfigEntry<float> OutlineWidth;
        public readonly ConfigEntry<float> OutlineDepth;
        public readonly ConfigEntry<float> OutlineCrease;
        public readonly ConfigEntry<float> OutlineFadeStart;
        public readonly ConfigEntry<float> OutlineFadeEnd;

        /// <summary>
        /// Paint defaults (off, radius 2, strength 1) match the Anime and CelClassic presets.
        /// Painterly is the only preset that turns paint on.
        /// </summary>
        public readonly ConfigEntry<bool> Paint;
        public readonly ConfigEntry<int> PaintRadius;
        public readonly ConfigEntry<float> PaintStrength;

        /// <summary>
        /// Colour defaults match the Anime call to SetColor value for value.
        /// </summary>
        public readonly ConfigEntry<bool> ColorGrade;
        public readonly ConfigEntry<float> Exposure;
        public readonly ConfigEntry<float> Contrast;
        public readonly ConfigEntry<float> Saturation;
        public readonly ConfigEntry<float> Vibrance;
        public readonly ConfigEntry<float> Dehaze;
        public readonly ConfigEntry<Color> ShadowTint;
        public readonly ConfigEntry<float> ShadowTintStrength;
        public readonly ConfigEntry<Color> HighlightTint;
        public readonly ConfigEntry<float> HighlightTintStrength;

        public readonly ConfigEntry<PerfPreset> Perf;
        // Modo Auto (perfil adaptativo): alvo de FPS que o mod tenta manter.
        public readonly ConfigEntry<int> AutoTargetFps;
        /// <summary>
        /// Benchmark shortcuts: Ctrl+F9 tests the current place, and Ctrl+F10 starts the biome
        /// tour.
        /// </summary>
        public readonly ConfigEntry<KeyboardShortcut> BenchKey;
        public readonly ConfigEntry<KeyboardShortcut> BenchTourKey;
        public readonly ConfigEntry<float> BenchSeconds;
        public readonly ConfigEntry<float> BenchWarmup;
        public readonly ConfigEntry<string> BenchWeather;
        /// <summary>
        /// According to the Mode description, choosing MaxFPS or Ultra rewrites the entries from
        /// here down. Custom uses them as the user left them.
        /// </summary>
        public readonly ConfigEntry<float> RenderScale;
        public readonly ConfigEntry<float> Sharpen;
        public readonly ConfigEntry<float> ShadowDistanceCap;
        public readonly ConfigEntry<int> ShadowCascades;
        public readonly ConfigEntry<ShadowResolution> ShadowQuality;
        public readonly ConfigEntry<float> LodMultiplier;
        public readonly ConfigEntry<float> GrassDistance;
        public readonly ConfigEntry<float> GrassDensity;
        public readonly ConfigEntry<bool> NoSmallObjectShadows;
        public readonly ConfigEntry<float> SmallObjectScreenSize;
        public readonly ConfigEntry<bool> ShortGrassOnly;
        public readonly ConfigEntry<float> SmallObjectDistance;
        public readonly ConfigEntry<float> ItemDistance;
        public readonly ConfigEntry<float> EffectDistance;

        /// <summary>
        /// Attaches a float range to the description. BepInEx clamps values into [min, max] both
        /// when read from the file and when assigned in code. For example, Strength 1.3 becomes 1.
        /// </summary>
        private static ConfigDescription Range(string desc, float min, float max) =>
            new ConfigDescription(desc, new AcceptableValueRange<float>(min, max));

        /// <summary>
        /// Integer version of Range, used for PaintRadius (1 to 6) and AutoTargetFps (30 to 144).
        /// </summary>
        private static ConfigDescription IntRange(string desc, int min, int max) =>
            new ConfigDescription(desc, new AcceptableValueRange<int>(min, max));

        /// <summary>
        /// Each Bind returns the value already stored under that section and key when it exists,
        /// and otherwise the default. The defaults therefore only seed new files or newly added
        /// keys.
        /// </summary>
        public CelSettings(ConfigFile cfg)
        {
            _cfg = cfg;

            Enabled = cfg.Bind(General, "Enabled", true, "Liga/desliga o mod inteiro.");
            Preset = cfg.Bind(General, "Preset", CelPreset.Anime,
                "Ao escolher um preset, os valores de iluminacao, contorno, pintura e cores sao substituidos pelos dele (ceu e agua nao mudam).\n" +
                "Anime = cores vivas estilo Shinkai | Painterly = pinceladas estilo Ghibli | CelClassic = contorno forte | Custom = nao mexe em nada.");
            PresetDataVersion = cfg.Bind(General, "PresetDataVersion", 0, "Uso interno (nao altere). Permite atualizar os valores do preset quando o mod muda.");
            // F8 is the main key and LeftControl the modifier that must be held with it, so the
            // shortcut is Ctrl+F8.
            ToggleKey = cfg.Bind(General, "ToggleKey", new KeyboardShortcut(KeyCode.F8, KeyCode.LeftControl),
                "Atalho para ligar/desligar o efeito em jogo (para comparar).");
            SmoothTextures = cfg.Bind(General, "SmoothTextures", true,
                "Troca o filtro 'pixelado' (Point) das texturas por suave (Bilinear). Combina mais com anime.");
            Diagnostics = cfg.Bind(General, "Diagnostics", true,
                "Escreve no LogOutput.log informacoes da camera e dos shaders do jogo (util para relatar problemas).");

            // Same key "Enabled" as the general switch, kept apart only by the Toon section.
            ToonLighting = cfg.Bind(Toon, "Enabled", true,
                "Iluminacao em faixas (cel shading). Afeta objetos renderizados em modo deferred.");
            OverrideOtherLighting = cfg.Bind(Toon, "OverrideOtherLighting", true,
                "Se outro mod (ex.: WeatherOverhaul) tambem trocar o shader de iluminacao deferred:\n" +
                "true = o toon fica com a iluminacao; false = o outro mod fica com ela e a iluminacao toon e desligada.");
            // Defaults here are clamped by their ranges just like user values. Threshold is the
            // only toon value whose range reaches below zero (-0.5).
            ToonStrength = cfg.Bind(Toon, "Strength", 0.85f, Range("0 = luz original do jogo, 1 = toon total.", 0f, 1f));
            Threshold = cfg.Bind(Toon, "Threshold", 0.0f, Range("Onde a luz vira sombra (angulo). Maior = mais sombra.", -0.5f, 0.8f));
            Softness = cfg.Bind(Toon, "Softness", 0.04f, Range("Suavidade da borda luz/sombra.", 0.001f, 0.5f));
            ShadowSoftness = cfg.Bind(Toon, "ShadowSoftness", 0.08f, Range("Suavidade da borda das sombras projetadas.", 0.001f, 0.5f));
            MidThreshold = cfg.Bind(Toon, "MidToneThreshold", 0.45f, Range("Angulo da segunda faixa (meio-tom).", 0f, 1f));
            MidLevel = cfg.Bind(Toon, "MidToneLevel", 0.85f, Range("Brilho do meio-tom. 1 = desliga a segunda faixa.", 0.3f, 1f));
            ShadowColor = cfg.Bind(Toon, "ShadowColor", new Color(0.45f, 0.5f, 0.85f),
                "Cor da luz no lado escuro (sombra fria: folha verde-azulada, pedra cinza-azulada).");
            // ShadowFill travels to the shaders as the alpha of ShadowColor, not as a separate
            // property; see PushGlobals.
            ShadowFill = cfg.Bind(Toon, "ShadowFill", 0.35f, Range("Quanto de luz entra no lado escuro. 0 = sombra preta.", 0f, 1f));
            CastShadowFill = cfg.Bind(Toon, "CastShadowFill", 0.5f, Range("Fracao do ShadowFill dentro de sombras projetadas (interiores).", 0f, 1f));
            LitTint = cfg.Bind(Toon, "LitTint", new Color(1f, 0.96f, 0.82f),
                "Tom do lado iluminado (quente: folha verde-amarelada, pedra cinza quente).");
            // Sent as the alpha of LitTint. The LitTint colour itself is never written by any
            // preset.
            LitTintStrength = cfg.Bind(Toon, "LitTintStrength", 0.6f, Range("Forca do tom do lado iluminado.", 0f, 1f));
            Specular = cfg.Bind(Toon, "Specular", 0.6f, Range("Intensidade do brilho especular duro.", 0f, 3f));
            SpecularSize = cfg.Bind(Toon, "SpecularThreshold", 0.5f, Range("Limiar do brilho. Maior = brilho menor.", 0.05f, 0.95f));
            Rim = cfg.Bind(Toon, "RimLight", 0.35f, Range("Luz de borda nas silhuetas (sol/lua).", 0f, 2f));
            RimWidth = cfg.Bind(Toon, "RimWidth", 0.35f, Range("Largura da luz de borda.", 0.02f, 0.9f));
            // RimDistance is bound and pushed to the shaders but not set by SetToon, so presets
            // keep the user's value.
            RimDistance = cfg.Bind(Toon, "RimDistance", 40f, Range("Distancia maxima (m) da luz de borda.", 5f, 200f));

            Outline = cfg.Bind(Outline_, "Enabled", true, "Contorno nas silhuetas e quinas.");
            OutlineColor = cfg.Bind(Outline_, "Color", new Color(0.35f, 0.30f, 0.38f),
                "Tinta do contorno (multiplica a cor de baixo).");
            // Sent as the alpha of OutlineColor rather than on its own.
            OutlineStrength = cfg.Bind(Outline_, "Strength", 0.7f, Range("Opacidade do contorno.", 0f, 1f));
            OutlineWidth = cfg.Bind(Outline_, "Width", 1f, Range("Espessura em pixels (referencia 1080p).", 0.5f, 4f));
            OutlineDepth = cfg.Bind(Outline_, "SilhouetteSensitivity", 1f, Range("Sensibilidade para silhuetas.", 0.1f, 5f));
            OutlineCrease = cfg.Bind(Outline_, "CreaseSensitivity", 0.5f, Range("Sensibilidade para quinas/dobras. 0 = so silhuetas.", 0f, 5f));
            // The ranges let FadeStart (up to 500) exceed FadeEnd (down to 2). PushGlobals caps
            // the start below the end before sending it.
            OutlineFadeStart = cfg.Bind(Outline_, "FadeStart", 25f, Range("Distancia (m) onde o contorno comeca a sumir.", 1f, 500f));
            OutlineFadeEnd = cfg.Bind(Outline_, "FadeEnd", 80f, Range("Distancia (m) onde o contorno some.", 2f, 1000f));

            Paint = cfg.Bind(Paint_, "Enabled", false, "Filtro de pintura na tela toda (pinceladas). Custa desempenho.");
            // Stored as an int limited to 1 through 6, and sent to the shaders as a float.
            PaintRadius = cfg.Bind(Paint_, "Radius", 2, IntRange("Tamanho da pincelada. Maior = mais pesado.", 1, 6));
            PaintStrength = cfg.Bind(Paint_, "Strength", 1f, Range("Mistura com a imagem original.", 0f, 1f));

            ColorGrade = cfg.Bind(Color_, "Enabled", true, "Correcao de cor estilo anime (depois do bloom; o ceu tem tratamento proprio).");
            Exposure = cfg.Bind(Color_, "Exposure", 1.0f, Range("Brilho geral.", 0.5f, 2f));
            Contrast = cfg.Bind(Color_, "Contrast", 1.08f, Range("Contraste.", 0.5f, 1.8f));
            Saturation = cfg.Bind(Color_, "Saturation", 1.15f, Range("Saturacao.", 0f, 2.5f));
            Vibrance = cfg.Bind(Color_, "Vibrance", 0.3f, Range("Realca cores apagadas sem estourar as ja vivas.", 0f, 1.5f));
            Dehaze = cfg.Bind(Color_, "Dehaze", 0.5f, Range("Remove a nevoa/brilho lavado (ar limpo de anime).", 0f, 1.5f));
            ShadowTint = cfg.Bind(Color_, "ShadowTint", new Color(0.55f, 0.65f, 1f), "Cor das sombras (frio = azul/roxo).");
            // ShadowTintStrength and HighlightTintStrength are each packed into the alpha of their
            // tint colour when pushed.
            ShadowTintStrength = cfg.Bind(Color_, "ShadowTintStrength", 0.3f, Range("Forca da cor nas sombras.", 0f, 1f));
            HighlightTint = cfg.Bind(Color_, "HighlightTint", new Color(1f, 0.96f, 0.84f), "Cor das areas claras (folhagem verde-amarelada).");
            HighlightTintStrength = cfg.Bind(Color_, "HighlightTintStrength", 0.15f, Range("Forca da cor nas areas claras.", 0f, 1f));

            // Defaults to MaxFPS. ApplyPerfPreset turns a mode into concrete values for the
            // performance entries.
            Perf = cfg.Bind(Perf_, "Mode", PerfPreset.MaxFPS,
                "Modo desempenho (mais FPS). Off = jogo como esta | MaxFPS = mais FPS que o vanilla com pouca " +
                "perda visual | Ultra = o maximo de FPS (corta objetos pequenos de longe e sombras alem de 35 m) " +
                "| Auto = ajusta sozinho entre MaxFPS e Ultra para manter o AutoTargetFps | Custom = usa os valores abaixo.\n" +
                "Ao escolher MaxFPS ou Ultra, os valores abaixo sao reescritos.");
            BenchKey = cfg.Bind(Bench_, "CurrentPlaceKey", new KeyboardShortcut(KeyCode.F9, KeyCode.LeftControl),
                "Testa o lugar atual: Vanilla, MaxFPS, Ultra e Auto, com FPS e print de cada. Aperte de novo para cancelar.");
            BenchTourKey = cfg.Bind(Bench_, "BiomeTourKey", new KeyboardShortcut(KeyCode.F10, KeyCode.LeftControl),
                "Tour automatico: teleporta por Prado, Floresta Negra, Planicies, Montanha, Pantano, Mistlands, " +
                "Ashlands e Extremo Norte e testa cada um. Modo deus/fantasma durante o teste; no fim volta ao " +
                "ponto de partida.");
            BenchSeconds = cfg.Bind(Bench_, "MeasureSeconds", 10f, Range("Segundos de medicao por modo.", 3f, 60f));
            BenchWarmup = cfg.Bind(Bench_, "WarmupSeconds", 5f, Range("Segundos de espera depois de trocar de modo, antes de medir.", 1f, 30f));
            // Free text with no acceptable-value list, so any string is stored as typed.
            BenchWeather = cfg.Bind(Bench_, "Weather", "Clear", "Clima forcado durante o teste (nome do ambiente do jogo, ex.: Clear, Rain, ThunderStorm).");
            // Bound in the performance section even though it is written after the benchmark
            // entries. Its range is 30 to 144.
            AutoTargetFps = cfg.Bind(Perf_, "AutoTargetFps", 60,
                IntRange("Modo Auto: FPS que o mod tenta manter. Ele corta qualidade (ate o nivel do Ultra) quando " +
                         "fica abaixo e devolve quando sobra.", 30, 144));
            RenderScale = cfg.Bind(Perf_, "RenderScale", 0.85f, Range("Resolucao do mundo (1 = cheia). 0.7 = 70%. A interface continua em resolucao cheia.", 0.5f, 1f));
            Sharpen = cfg.Bind(Perf_, "Sharpen", 0.4f, Range("Nitidez ao aumentar a imagem (compensa a resolucao menor).", 0f, 1.5f));
            ShadowDistanceCap = cfg.Bind(Perf_, "ShadowDistance", 70f, Range("Distancia maxima (m) das sombras.", 10f, 300f));
            // AcceptableValueList allows only 1, 2 or 4 cascades, not every integer between them.
            ShadowCascades = cfg.Bind(Perf_, "ShadowCascades", 2,
                new ConfigDescription("Cascatas de sombra (menos = mais leve).", new AcceptableValueList<int>(1, 2, 4)));
            // Uses Unity's ShadowResolution enum, default Medium.
            ShadowQuality = cfg.Bind(Perf_, "ShadowQuality", ShadowResolution.Medium, "Resolucao maxima das sombras.");
            LodMultiplier = cfg.Bind(Perf_, "LodMultiplier", 0.8f, Range("Multiplica o LOD do jogo (menor = modelos simples mais cedo).", 0.3f, 1f));
            GrassDistance = cfg.Bind(Perf_, "GrassDistance", 0.85f, Range("Multiplica o alcance da grama do jogo.", 0.3f, 1f));
            GrassDensity = cfg.Bind(Perf_, "GrassDensity", 0.85f, Range("Multiplica a densidade da grama do jogo.", 0.3f, 1f));
            NoSmallObjectShadows = cfg.Bind(Perf_, "NoSmallObjectShadows", true,
                "Tira a sombra so de pedrinhas, galhos e silex coletaveis, arbustos e arvores pequenas que quebram " +
                "na mao (alivia o processador). Arvores grandes, rochas, construcoes e personagens continuam com " +
                "sombra.");
            ShortGrassOnly = cfg.Bind(Perf_, "ShortGrassOnly", false,
                "So grama baixa: onde o bioma tem grama baixa, a grama alta sai e a baixa fica mais densa " +
                "(chao coberto ate a distancia normal, plantas mais leves).");
            // 0 turns the cut-off off. The range stops at 0.1, which is 10% of the screen height.
            SmallObjectScreenSize = cfg.Bind(Perf_, "SmallObjectScreenSize", 0f,
                Range("Pedrinhas, galhos, arbustos e arvores pequenas somem quando ficam menores que esta fracao " +
                      "da altura da tela (0.02 = 2%). 0 = desliga.", 0f, 0.1f));
            // These three distances also use 0 to turn the limit off, with a ceiling of 500 m.
            SmallObjectDistance = cfg.Bind(Perf_, "SmallObjectDistance", 0f,
                Range("Distancia (m) em que a camada de objetos pequenos do jogo (Default_small) deixa de ser desenhada. 0 = desliga.", 0f, 500f));
            ItemDistance = cfg.Bind(Perf_, "ItemDistance", 0f,
                Range("Distancia (m) em que itens caidos no chao deixam de ser desenhados. 0 = desliga.", 0f, 500f));
            EffectDistance = cfg.Bind(Perf_, "EffectDistance", 0f,
                Range("Distancia (m) em que efeitos e fumaca deixam de ser desenhados. 0 = desliga.", 0f, 500f));
        }

        // Grava os valores do preset (sem salvar a cada item).
        public void ApplyPreset(CelPreset preset)
        {
            // With autosave on, every Value assignment below would write the file. Turning it off
            // makes the whole preset a single write.
            bool prev = _cfg.SaveOnConfigSet;
            _cfg.SaveOnConfigSet = false;
            try
            {
                // There is no case for Custom or any other value. Those fall through without
                // changing entries, yet the version is still written and the file saved.
                switch (preset)
                {
                    case CelPreset.Anime:
                        // anime de celular: cores VIVAS e saturadas, sombra azulada, contorno escuro medio
                        SetToon(0.85f, 0f, 0.04f, 0.08f, 0.45f, 0.85f, new Color(0.45f, 0.50f, 0.85f), 0.35f, 0.50f, 0.60f, 0.6f, 0.5f, 0.35f, 0.35f);
                        // Anime outline values are identical to the bound defaults.
                        SetOutline(true, new Color(0.35f, 0.30f, 0.38f), 0.7f, 1f, 1f, 0.5f, 25f, 80f);
                        SetPaint(false, 2, 1f);
                        SetColor(1.0f, 1.08f, 1.15f, 0.3f, 0.5f, new Color(0.55f, 0.65f, 1f), 0.3f, new Color(1f, 0.96f, 0.84f), 0.15f);
                        break;
                    case CelPreset.Painterly:
                        // ghibli: sombras roxas, iluminacao mais suave, pintura na tela, contorno macio
                        SetToon(0.75f, 0f, 0.08f, 0.12f, 0.45f, 0.80f, new Color(0.50f, 0.40f, 0.75f), 0.40f, 0.55f, 0.70f, 0.4f, 0.55f, 0.3f, 0.3f);
                        SetOutline(true, new Color(0.40f, 0.32f, 0.35f), 0.45f, 1f, 0.8f, 0.3f, 20f, 60f);
                        // The only preset that switches the paint filter on.
                        SetPaint(true, 2, 1f);
                        SetColor(1.0f, 1.05f, 1.12f, 0.25f, 0.4f, new Color(0.50f, 0.50f, 0.95f), 0.35f, new Color(1f, 0.90f, 0.75f), 0.18f);
                        break;
                    case CelPreset.CelClassic:
                        // cel shader classico: contorno forte fino
                        SetToon(1f, 0f, 0.02f, 0.04f, 0.5f, 1f, new Color(0.6f, 0.6f, 0.8f), 0.3f, 0.4f, 0.4f, 0.8f, 0.5f, 0.2f, 0.3f);
                        // CelClassic draws the darkest and widest outline: colour near black,
                        // strength 1, width 1.5, crease 1.
                        SetOutline(true, new Color(0.05f, 0.05f, 0.08f), 1f, 1.5f, 1.2f, 1f, 30f, 100f);
                        SetPaint(false, 2, 1f);
                        SetColor(1.0f, 1.05f, 1.12f, 0.2f, 0.4f, new Color(0.6f, 0.65f, 1f), 0.15f, new Color(1f, 0.96f, 0.90f), 0.10f);
                        break;
                }
                // Written inside the batch, so it reaches disk in the same save as the preset
                // values.
                PresetDataVersion.Value = CurrentPresetData;
            }
            finally
            {
                // Runs even if a setter throws. The caller's autosave flag is restored first, then
                // one Save writes everything assigned so far.
                _cfg.SaveOnConfigSet = prev;
                _cfg.Save();
            }
        }

        /// <summary>
        /// Always switches ToonLighting on. LitTint colour, RimDistance and OverrideOtherLighting
        /// are left alone. Arguments follow field order, and litTint is the strength, not the
        /// colour.
        /// </summary>
        private void SetToon(float strength, float threshold, float softness, float shadowSoftness, float midTh, float midLevel,
            Color shadowColor, float shadowFill, float castFill, float litTint, float spec, float specSize, float rim, float rimWidth)
        {
            // Choosing a preset re-enables toon lighting even if the user had turned it off.
            ToonLighting.Value = true;
            ToonStrength.Value = strength;
            Threshold.Value = threshold;
            Softness.Value = softness;
            ShadowSoftness.Value = shadowSoftness;
            MidThreshold.Value = midTh;
            MidLevel.Value = midLevel;
            ShadowColor.Value = shadowColor;
            ShadowFill.Value = shadowFill;
            CastShadowFill.Value = castFill;
            LitTintStrength.Value = litTint;
            Specular.Value = spec;
            SpecularSize.Value = specSize;
            Rim.Value = rim;
            RimWidth.Value = rimWidth;
        }

        /// <summary>
        /// Writes all eight outline entries, including the on flag, so every preset fully defines
        /// the outline.
        /// </summary>
        private void SetOutline(bool on, Color color, float strength, float width, float depth, float crease, float fadeStart, float fadeEnd)
        {
            Outline.Value = on;
            OutlineColor.Value = color;
            OutlineStrength.Value = strength;
            OutlineWidth.Value = width;
            OutlineDepth.Value = depth;
            OutlineCrease.Value = crease;
            OutlineFadeStart.Value = fadeStart;
            OutlineFadeEnd.Value = fadeEnd;
        }

        /// <summary>
        /// Sets all three paint entries. The presets differ only in the on flag.
        /// </summary>
        private void SetPaint(bool on, int radius, float strength)
        {
            Paint.Value = on;
            PaintRadius.Value = radius;
            PaintStrength.Value = strength;
        }

        /// <summary>
        /// Like SetToon, it forces its group on. Picking a preset always re-enables colour grading.
        /// </summary>
        private void SetColor(float exposure, float contrast, float saturation, float vibrance, float dehaze,
            Color shadowTint, float shadowStrength, Color highlightTint, float highlightStrength)
        {
            ColorGrade.Value = true;
            Exposure.Value = exposure;
            Contrast.Value = contrast;
            Saturation.Value = saturation;
            Vibrance.Value = vibrance;
            Dehaze.Value = dehaze;
            ShadowTint.Value = shadowTint;
            ShadowTintStrength.Value = shadowStrength;
            HighlightTint.Value = highlightTint;
            HighlightTintStrength.Value = highlightStrength;
        }

        // Grava os valores de desempenho do preset (sem salvar a cada item).
        public void ApplyPerfPreset(PerfPreset p)
        {
            // When PerfParams.For gives no parameter set for the mode, the method returns before
            // touching autosave. Nothing is written and nothing is saved.
            var preset = PerfParams.For(p);
            if (preset == null)
                return;

            bool prev = _cfg.SaveOnConfigSet;
            _cfg.SaveOnConfigSet = false;
            try
            {
                // ToConfig writes through this instance while autosave is off, so all its
                // assignments are saved together in the finally block.
                preset.ToConfig(this);
            }
            finally
            {
                _cfg.SaveOnConfigSet = prev;
                _cfg.Save();
            }
        }

        /// <summary>
        /// Keeps the colour's RGB and replaces its alpha with a strength, so one vector carries
        /// both. For example, ShadowColor (0.45, 0.5, 0.85) with ShadowFill 0.35 gives (0.45, 0.5,
        /// 0.85, 0.35). Any alpha stored in the colour is discarded.
        /// </summary>
        private static Color Rgb(Color c, float a) => new Color(c.r, c.g, c.b, a);

        /// <summary>
        /// Reads every entry fresh and sets it as a global shader property under a _ValCel_ name.
        /// Globals only change when set, so new values reach the shaders only after this runs
        /// again.
        /// </summary>
        public void PushGlobals()
        {
            Shader.SetGlobalFloat("_ValCel_Strength", ToonStrength.Value);
            Shader.SetGlobalFloat("_ValCel_Threshold", Threshold.Value);
            Shader.SetGlobalFloat("_ValCel_Softness", Softness.Value);
            Shader.SetGlobalFloat("_ValCel_ShadowSoftness", ShadowSoftness.Value);
            Shader.SetGlobalFloat("_ValCel_MidThreshold", MidThreshold.Value);
            Shader.SetGlobalFloat("_ValCel_MidLevel", MidLevel.Value);
            // ShadowFill rides in the alpha of the shadow colour. The same packing is used for
            // LitTint, OutlineColor, ShadowTint and HighlightTint below.
            Shader.SetGlobalColor("_ValCel_ShadowColor", Rgb(ShadowColor.Value, ShadowFill.Value));
            Shader.SetGlobalFloat("_ValCel_CastShadowFill", CastShadowFill.Value);
            Shader.SetGlobalColor("_ValCel_LitTint", Rgb(LitTint.Value, LitTintStrength.Value));
            Shader.SetGlobalFloat("_ValCel_Specular", Specular.Value);
            Shader.SetGlobalFloat("_ValCel_SpecularSize", SpecularSize.Value);
            Shader.SetGlobalFloat("_ValCel_Rim", Rim.Value);
            Shader.SetGlobalFloat("_ValCel_RimWidth", RimWidth.Value);
            Shader.SetGlobalFloat("_ValCel_RimDistance", RimDistance.Value);

            // Outline opacity is carried as the colour's alpha.
            Shader.SetGlobalColor("_ValCel_OutlineColor", Rgb(OutlineColor.Value, OutlineStrength.Value));
            Shader.SetGlobalFloat("_ValCel_OutlineWidth", OutlineWidth.Value);
            Shader.SetGlobalFloat("_ValCel_OutlineDepth", OutlineDepth.Value);
            Shader.SetGlobalFloat("_ValCel_OutlineCrease", OutlineCrease.Value);
            // Keeps the fade start at least 1 m before the end. Start 25 with end 80 sends 25, but
            // start 100 with end 80 sends 79. With the smallest end of 2, this sends at most 1.
            Shader.SetGlobalFloat("_ValCel_OutlineFadeStart", Mathf.Min(OutlineFadeStart.Value, OutlineFadeEnd.Value - 1f));
            Shader.SetGlobalFloat("_ValCel_OutlineFadeEnd", OutlineFadeEnd.Value);

            // The int radius is widened to float because only a float setter is used.
            Shader.SetGlobalFloat("_ValCel_PaintRadius", PaintRadius.Value);
            Shader.SetGlobalFloat("_ValCel_PaintStrength", PaintStrength.Value);

            Shader.SetGlobalFloat("_ValCel_Exposure", Exposure.Value);
            Shader.SetGlobalFloat("_ValCel_Contrast", Contrast.Value);
            Shader.SetGlobalFloat("_ValCel_Saturation", Saturation.Value);
            Shader.SetGlobalFloat("_ValCel_Vibrance", Vibrance.Value);
            Shader.SetGlobalFloat("_ValCel_Dehaze", Dehaze.Value);
            Shader.SetGlobalColor("_ValCel_ShadowTint", Rgb(ShadowTint.Value, ShadowTintStrength.Value));
            Shader.SetGlobalColor("_ValCel_HighlightTint", Rgb(HighlightTint.Value, HighlightTintStrength.Value));

            // A fixed value that does not come from any setting.
            Shader.SetGlobalFloat("_ValCel_SkyDepth", 0.9995f);
        }
    }
}

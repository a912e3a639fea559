/*
 * BepInEx entry point. Awake publishes the instance, logger and config as statics, registers the
 * suits, then applies each Harmony patch class on its own. PluginConfig binds the language and
 * sale-percent options and works out the text language once. While binding it turns off auto-save
 * and writes the file a single time.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BelraFen.Core;
using BelraFen.Features;
using HarmonyLib;
using UnityEngine;

namespace BelraFen
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "BelraFen";
        public const string PluginName = "BelraFen";
        public const string PluginVersion = "1.0.0";

        public static Plugin Instance { get; private set; }
        public static ManualLogSource Log { get; private set; }
        public static PluginConfig Cfg { get; private set; }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // The operating system language is used only when the language option is set to Auto.
            Cfg = new PluginConfig(Config, Application.systemLanguage == SystemLanguage.Portuguese);
            Log.LogInfo(string.Format("Idioma dos textos do mod: {0} (opção {1}, Windows em {2})", Cfg.Lang, Cfg.LanguageOption.Value, Application.systemLanguage));
            try
            {
                // Registration failures are logged, so the patches below are still applied.
                JokeSuits.Register();
            }
            catch (Exception e)
            {
                Log.LogError(string.Format("Falha ao registrar as roupas: {0}", e));
            }
            PatchEachClass(new Harmony(PluginGuid));
            Log.LogInfo(PluginName + " " + PluginVersion + " carregado");
        }

        // Aplica uma classe por vez. PatchAll(assembly) trataria o assembly por inteiro e uma classe
        // com problema pararia todas as outras: aqui o erro é por classe.
        private static void PatchEachClass(Harmony harmony)
        {
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                // Each type gets its own processor and try, so one failing class is logged and the
                // loop continues.
                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception e) { Log.LogError(string.Format("Falha ao aplicar os patches de {0}: {1}", type.Name, e)); }
            }
        }
    }

    public class PluginConfig
    {
        public ConfigEntry<LanguageSetting> LanguageOption { get; private set; }
        public Language Lang { get; private set; }
        public ConfigEntry<int> SalePercent { get; private set; }

        public PluginConfig(ConfigFile config, bool systemIsPortuguese)
        {
            // Auto-save is turned off so each Bind does not rewrite the file; the finally restores
            // the old setting even if binding throws.
            var savingWas = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try
            {
                BindAll(config, systemIsPortuguese);
                SaveSafely(config);
            }
            finally
            {
                config.SaveOnConfigSet = savingWas;
            }
        }

        private void BindAll(ConfigFile config, bool systemIsPortuguese)
        {
            LanguageOption = Add(config, ConfigKeys.Language, LanguageSetting.Auto,
                "Language of the mod's texts in the game and of these descriptions. Auto follows the computer's language: Portuguese for Portuguese, English for everything else. Takes effect the next time the game starts. / Idioma dos textos do mod no jogo e destas descrições. Auto segue o idioma do computador. Vale ao abrir o jogo de novo.", null);
            // Lang must be set here, before the following options, because their descriptions go
            // through T.
            Lang = LanguageChoice.Resolve(LanguageOption.Value, systemIsPortuguese);

            // Default 20, limited to the range 0 to 100 by the acceptable-value range.
            SalePercent = Add(config, ConfigKeys.SalePercent, 20, T(
                "Porcentagem do dinheiro da venda de sucata que vira pontos de cosmético. Vale a de quem hospeda.",
                "Percentage of the scrap sale money that becomes cosmetic points. The host's value is used."),
                               new AcceptableValueRange<int>(0, 100));
        }

        /// <summary>
        /// Any language other than English gets the Portuguese text.
        /// </summary>
        private string T(string pt, string en) { return Lang == Language.English ? en : pt; }

        /// <summary>
        /// Binds under the section and key of the given ConfigKey; acceptable may be null for no
        /// restriction.
        /// </summary>
        private static ConfigEntry<TValue> Add<TValue>(ConfigFile config, ConfigKey key, TValue defaultValue, string description, AcceptableValueBase acceptable = null)
        {
            return config.Bind(new ConfigDefinition(key.Section, key.Key), defaultValue,
                new ConfigDescription(description, acceptable));
        }

        private static void SaveSafely(ConfigFile config)
        {
            // A failed write is only logged; the bound values still apply in memory for this
            // session.
            try { config.Save(); }
            catch (Exception e) { Plugin.Log.LogError(string.Format("Falha ao gravar o arquivo de config (as opções valem nesta partida): {0}", e)); }
        }
    }
}

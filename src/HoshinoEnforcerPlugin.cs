/*
 * Adds a new skin to the "Enforcer2Body" character in Risk of Rain 2 through BepInEx, and gives
 * the skin extra prefab parts driven by dynamic bones. Start sets the instance, runs pre-start
 * handlers that detour SkinDef.ApplyAsync into a DynamicSkinManager, loads an embedded asset
 * bundle, puts the game's HGStandard shader on the bundle's materials, and then registers the part
 * modifications with the manager. Once the body catalog is available, a SkinDef is built from the
 * bundle's meshes and materials and appended to the body's ModelSkinController. Appending the skin
 * raises a static event, and its handlers pass the SkinDef to MwSkinEvents and to the manager.
 * Errors while filling skin fields are wrapped so the log names the failing field and element
 * index.
 */
using System.Reflection;
using System.IO;
using System.Collections.Generic;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using R2API;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using System;
using System.Linq;
using DynamicSkins;

namespace HoshinoEnforcer
{

	/// <summary>
	/// Registers the class with BepInEx under this GUID, name and version, so the loader creates it
	/// and calls Awake and then Start.
	/// </summary>
	[BepInPlugin("com.Jallanor.HoshinoEnforcer", "HoshinoEnforcer", "1.0.0")]
	public class HoshinoEnforcerPlugin : BaseUnityPlugin
	{
		/// <summary>
		/// Set at the top of Start. Until then InstanceLogger yields null through the
		/// null-conditional, so nothing may log before Start runs.
		/// </summary>
		internal static HoshinoEnforcerPlugin Instance { get; private set; }
		internal static BepInEx.Logging.ManualLogSource InstanceLogger => Instance?.Logger;

		/// <summary>
		/// Filled from the embedded resource in Start. The shader swap, every Modification and the
		/// skin builder read it, so they must all run after that load.
		/// </summary>
		public static AssetBundle assetBundle;


		public HoshinoEnforcerPlugin()
		{

		}

		/// <summary>
		/// Holds the bundle materials whose shader was replaced, so they stay referenced for the
		/// life of the plugin.
		/// </summary>
		private static readonly List<Material> materialsWithRoRShader = new List<Material>();

		private static DynamicSkinExtension _DynamicSkinExtension = new DynamicSkinExtension();
		/// <summary>
		/// Connects the plugin's four stage delegates to the DynamicSkinManager: a detour at
		/// pre-start, registration of the part modifications after the bundle loads, and event
		/// subscription at body-catalog time.
		/// </summary>
		public class DynamicSkinExtension
		{
			/// <summary>
			/// One field per extra prefab part. Each is built in InitializeModifications, given
			/// bone data in InitializeDynamicBones, and handed to the manager in
			/// AddModificationsToList, in that order.
			/// </summary>
			private Modification DefHoshinoEnforcerbag_01Modification;
			private Modification DefHoshinoEnforcerbag_02Modification;
			private Modification DefHoshinoEnforcerbag_03Modification;
			private Modification DefHoshinoEnforcerbag_04Modification;
			private Modification DefHoshinoEnforcerskirt_allModification;
			private Modification DefHoshinoEnforcerbackhair_01Modification;
			private Modification DefHoshinoEnforcerfronthairModification;
			private Modification DefHoshinoEnforcerfronthair_Top01_01Modification;
			private Modification DefHoshinoEnforcerhalorod1Modification;
			private Modification DefHoshinoEnforcersidehairModification;

			internal void BeforeStart()
			{
				// Depends on HoshinoEnforcerPlugin.Instance already being set, which Start does
				// before it calls BeforeStart.
				_DynamicSkinManager.InstanceLogger = HoshinoEnforcerPlugin.Instance.Logger;
				// Detours SkinDef.ApplyAsync, passing the original coroutine method and all
				// arguments to the manager's SkinDefApply. The manager can then run the original
				// apply and add its own work for registered skins.
				new Hook(
					typeof(SkinDef).GetMethod("ApplyAsync"),
					(Func<SkinDef, GameObject, List<AssetReferenceT<Material>>, List<AssetReferenceT<Mesh>>, int, System.Collections.IEnumerator> orig, SkinDef self, GameObject gameObject, List<AssetReferenceT<Material>> localMaterialOverrides, List<AssetReferenceT<Mesh>> localMeshOverrides, int loadOutMask) => _DynamicSkinManager.SkinDefApply(orig, self, gameObject, localMaterialOverrides, localMeshOverrides, loadOutMask)
				).Apply();
			}

			internal void AfterStart()
			{
				// The order is required: dynamic-bone data is assigned onto Modification objects
				// that must already exist, and they are added to the manager only after they are
				// fully set up.
				InitializeModifications();
				InitializeDynamicBones();
				AddModificationsToList();
			}

			internal void BeforeBodyCatalogInit()
			{
				// Must run before the skin is added in BodyCatalogInit. If it ran later,
				// onSkinAdded would miss the single event raised for the new SkinDef.
				HoshinoEnforcerPlugin.Enforcer2BodyDefHoshinoEnforcerSkinAddedEvent += onSkinAdded;
			}

			internal void AfterBodyCatalogInit()
			{

			}

			private void InitializeModifications()
			{
				// Every part is tied to the same body name and skin name token, and the prefab is
				// loaded from the plugin's bundle. The integer passed here is the same one passed
				// to AddModification for the same part, so change both together.
				DefHoshinoEnforcerbag_01Modification = new Modification("bag_01.prefab", "pelvis", "Enforcer2Body", "JALLANOR_SKIN_DEFHOSHINOENFORCER_NAME", 110, true, assetBundle);
				DefHoshinoEnforcerbag_02Modification = new Modification("bag_02.prefab", "pelvis", "Enforcer2Body", "JALLANOR_SKIN_DEFHOSHINOENFORCER_NAME", 108, true, assetBundle);
				DefHoshinoEnforcerbag_03Modification = new Modification("bag_03.prefab", "pelvis", "Enforcer2Body", "JALLANOR_SKIN_DEFHOSHINOENFORCER_NAME", 111, true, assetBundle);
				DefHoshinoEnforcerbag_04Modification = new Modification("bag_04.prefab", "pelvis", "Enforcer2Body", "JALLANOR_SKIN_DEFHOSHINOENFORCER_NAME", 113, true, assetBundle);
				DefHoshinoEnforcerskirt_allModification = new Modification("skirt_all.prefab", "pelvis", "Enforcer2Body", "JALLANOR_SKIN_DEFHOSHINOENFORCER_NAME", 23, true, assetBundle);
				DefHoshinoEnforcerbackhair_01Modification = new Modification("backhair_01.prefab", "head", "Enforcer2Body", "JALLANOR_SKIN_DEFHOSHINOENFORCER_NAME", 154, true, assetBundle);
				DefHoshinoEnforcerfronthairModification = new Modification("fronthair.prefab", "head", "Enforcer2Body", "JALLANOR_SKIN_DEFHOSHINOENFORCER_NAME", 203, true, assetBundle);
				DefHoshinoEnforcerfronthair_Top01_01Modification = new Modification("fronthair_Top01_01.prefab", "head", "Enforcer2Body", "JALLANOR_SKIN_DEFHOSHINOENFORCER_NAME", 150, true, assetBundle);
				DefHoshinoEnforcerhalorod1Modification = new Modification("halorod1.prefab", "head", "Enforcer2Body", "JALLANOR_SKIN_DEFHOSHINOENFORCER_NAME", 198, true, assetBundle);
				DefHoshinoEnforcersidehairModification = new Modification("sidehair.prefab", "head", "Enforcer2Body", "JALLANOR_SKIN_DEFHOSHINOENFORCER_NAME", 217, true, assetBundle);
			}

			private void InitializeDynamicBones()
			{
				// The string matches the prefab name without ".prefab". Each float is followed by
				// an optional AnimationCurve, and null leaves that value without a curve. The four
				// bag parts share identical settings.
				DefHoshinoEnforcerbag_01Modification.dynamicBoneData = new DynamicBoneData(
					"bag_01",
					0.4f, null,
					0.08f, null,
					0.909f, null,
					1f, null,
					0f, null,
					0f,
					new Vector3(0f, 0f, 0f),
					new Vector3(0f, 0f, 0f),
					new Vector3(0f, 0f, 0f),
					new List<DynamicBoneColliderData>(),
					new List<string>(),
					DynamicBone.FreezeAxis.None);
				DefHoshinoEnforcerbag_02Modification.dynamicBoneData = new DynamicBoneData(
					"bag_02",
					0.4f, null,
					0.08f, null,
					0.909f, null,
					1f, null,
					0f, null,
					0f,
					new Vector3(0f, 0f, 0f),
					new Vector3(0f, 0f, 0f),
					new Vector3(0f, 0f, 0f),
					new List<DynamicBoneColliderData>(),
					new List<string>(),
					DynamicBone.FreezeAxis.None);
				DefHoshinoEnforcerbag_03Modification.dynamicBoneData = new DynamicBoneData(
					"bag_03",
					0.4f, null,
					0.08f, null,
					0.909f, null,
					1f, null,
					0f, null,
					0f,
					new Vector3(0f, 0f, 0f),
					new Vector3(0f, 0f, 0f),
					new Vector3(0f, 0f, 0f),
					new List<DynamicBoneColliderData>(),
					new List<string>(),
					DynamicBone.FreezeAxis.None);
				DefHoshinoEnforcerbag_04Modification.dynamicBoneData = new DynamicBoneData(
					"bag_04",
					0.4f, null,
					0.08f, null,
					0.909f, null,
					1f, null,
					0f, null,
					0f,
					new Vector3(0f, 0f, 0f),
					new Vector3(0f, 0f, 0f),
					new Vector3(0f, 0f, 0f),
					new List<DynamicBoneColliderData>(),
					new List<string>(),
					DynamicBone.FreezeAxis.None);
				// The third value pairs 1f with a curve. The three keys run from about x 0 (y
				// 1.059) through x 0.625 (y 0.984) to x 1.009 (y 0.858), so the value falls
				// gradually along the bone chain.
				DefHoshinoEnforcerskirt_allModification.dynamicBoneData = new DynamicBoneData(
					"skirt_all",
					0.36f, null,
					0.1f, null,
					1f, new AnimationCurve(new Keyframe[]
					{
						new Keyframe(0.003039514f, 1.058782f),
						new Keyframe(0.6251287f, 0.9837241f),
						new Keyframe(1.009338f, 0.8577881f)
					})
					{
						// ClampForever on both ends holds the first and last key values for any
						// input outside the key range.
						postWrapMode = WrapMode.ClampForever,
						preWrapMode = WrapMode.ClampForever
					},
					0f, null,
					0f, null,
					0f,
					new Vector3(0f, 0f, 0f),
					new Vector3(0f, 0f, 0f),
					new Vector3(0f, 0f, 0f),
					new List<DynamicBoneColliderData>(),
					new List<string>(),
					DynamicBone.FreezeAxis.None);
				// The only part with colliders. Two Outside-bound colliders on the
				// "shield_M_00_jnt" and "spine" transforms keep the back hair out of those
				// volumes. It is also the only part with a non-zero last vector, (0, -0.002, 0).
				DefHoshinoEnforcerbackhair_01Modification.dynamicBoneData = new DynamicBoneData(
					"backhair_01",
					0.255f, null,
					0.091f, null,
					0.803f, null,
					0.659f, null,
					0.05f, null,
					0f,
					new Vector3(0f, 0f, 0f),
					new Vector3(0f, 0f, 0f),
					new Vector3(0f, -0.002f, 0f),
					new List<DynamicBoneColliderData>
					{
						new DynamicBoneColliderData("shield_M_00_jnt", DynamicBoneCollider.Direction.Y, new Vector3(0.12f, -0.12f, -0.63f), DynamicBoneCollider.Bound.Outside, 0.2f, 1.66f),
						new DynamicBoneColliderData("spine", DynamicBoneCollider.Direction.Y, new Vector3(0f, -0.21f, 0.1f), DynamicBoneCollider.Bound.Outside, 0.23f, 1.09f)
					},
					new List<string>(),
					DynamicBone.FreezeAxis.None);
				DefHoshinoEnforcerfronthairModification.dynamicBoneData = new DynamicBoneData(
					"fronthair",
					0.457f, null,
					0.1f, null,
					0.928f, null,
					0.654f, null,
					0f, null,
					0f,
					new Vector3(0f, 0f, 0f),
					new Vector3(0f, 0f, 0f),
					new Vector3(0f, 0f, 0f),
					new List<DynamicBoneColliderData>(),
					new List<string>(),
					DynamicBone.FreezeAxis.None);
				DefHoshinoEnforcerfronthair_Top01_01Modification.dynamicBoneData = new DynamicBoneData(
					"fronthair_Top01_01",
					0.273f, null,
					0.071f, null,
					0.404f, null,
					0.841f, null,
					0f, null,
					0f,
					new Vector3(0f, 0f, 0f),
					new Vector3(0f, 0f, 0f),
					new Vector3(0f, 0f, 0f),
					new List<DynamicBoneColliderData>(),
					new List<string>(),
					DynamicBone.FreezeAxis.None);
				DefHoshinoEnforcerhalorod1Modification.dynamicBoneData = new DynamicBoneData(
					"halorod1",
					0.485f, null,
					0.215f, null,
					0.875f, null,
					0.716f, null,
					0f, null,
					0f,
					new Vector3(0f, 0f, 0f),
					new Vector3(0f, 0f, 0f),
					new Vector3(0f, 0f, 0f),
					new List<DynamicBoneColliderData>(),
					new List<string>(),
					DynamicBone.FreezeAxis.None);
				// Like the skirt, it uses a clamped curve on the third value, which starts near
				// 1.010 and drops to about 0.823 at the end of the chain.
				DefHoshinoEnforcersidehairModification.dynamicBoneData = new DynamicBoneData(
					"sidehair",
					0.273f, null,
					0.071f, null,
					1f, new AnimationCurve(new Keyframe[]
					{
						new Keyframe(-0.001525879f, 1.010258f),
						new Keyframe(0.6102715f, 1.003382f),
						new Keyframe(1.008423f, 0.8226242f)
					})
					{
						postWrapMode = WrapMode.ClampForever,
						preWrapMode = WrapMode.ClampForever
					},
					0.543f, null,
					0f, null,
					0f,
					new Vector3(0f, 0f, 0f),
					new Vector3(0f, 0f, 0f),
					new Vector3(0f, 0f, 0f),
					new List<DynamicBoneColliderData>(),
					new List<string>(),
					DynamicBone.FreezeAxis.None);
			}

			private void AddModificationsToList()
			{
				// The registration key is the skin name token plus the same integer given to the
				// matching Modification constructor.
				_DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFHOSHINOENFORCER_NAME", 110, DefHoshinoEnforcerbag_01Modification);
				_DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFHOSHINOENFORCER_NAME", 108, DefHoshinoEnforcerbag_02Modification);
				_DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFHOSHINOENFORCER_NAME", 111, DefHoshinoEnforcerbag_03Modification);
				_DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFHOSHINOENFORCER_NAME", 113, DefHoshinoEnforcerbag_04Modification);
				_DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFHOSHINOENFORCER_NAME", 23, DefHoshinoEnforcerskirt_allModification);
				_DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFHOSHINOENFORCER_NAME", 154, DefHoshinoEnforcerbackhair_01Modification);
				_DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFHOSHINOENFORCER_NAME", 203, DefHoshinoEnforcerfronthairModification);
				_DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFHOSHINOENFORCER_NAME", 150, DefHoshinoEnforcerfronthair_Top01_01Modification);
				_DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFHOSHINOENFORCER_NAME", 198, DefHoshinoEnforcerhalorod1Modification);
				_DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFHOSHINOENFORCER_NAME", 217, DefHoshinoEnforcersidehairModification);
			}
			/// <summary>
			/// Forwards the new SkinDef to the manager, so the manager knows which skin the
			/// registered modifications belong to.
			/// </summary>
			private static void onSkinAdded(object sender, SkinAddedArgs e)
			{
				_DynamicSkinManager.AddSkinDef(e.skinDef);
			}
		}

		/// <summary>
		/// Shared by the extension's handlers and the ApplyAsync detour. It collects the
		/// modifications and the SkinDef that they apply to.
		/// </summary>
		private static DynamicSkinManager _DynamicSkinManager = new DynamicSkinManager();

		/// <summary>
		/// Raised once, by AddEnforcer2BodyDefHoshinoEnforcerSkin after the skin is appended.
		/// MwSkinEvents.Init subscribes in BeforeStart and onSkinAdded subscribes in
		/// BeforeBodyCatalogInit.
		/// </summary>
		private static event EventHandler<SkinAddedArgs> Enforcer2BodyDefHoshinoEnforcerSkinAddedEvent;
		public class SkinAddedArgs : EventArgs
		{
			public SkinDef skinDef { get; }
			public GameObject bodyPrefab { get; }

			public SkinAddedArgs(SkinDef newSkinDef, GameObject newGameObject)
			{
				skinDef = newSkinDef;
				bodyPrefab = newGameObject;
			}
		}

		/// <summary>
		/// Carries the label of the skin field whose assignment failed. The original exception
		/// becomes its InnerException.
		/// </summary>
		private class FieldException : Exception
		{
			public FieldException(string message, Exception innerException) : base(message, innerException) { }
		}
		/// <summary>
		/// Thrown by the ThrowIf helpers. Index is the element's position within its field's array,
		/// so the log can point to the exact entry.
		/// </summary>
		private class ElementException : Exception
		{
			public int Index { get; }
			public ElementException(int index, string message) : base(message)
			{
				Index = index;
			}
		}

		private void Awake()
		{
			// Runs in Awake, before Start and any skin setup.
			MwSkinEvents.CreateVoiceGroups();
		}
		private void Start()
		{
			// Must come first, because the BeforeStart handlers read Instance.Logger.
			Instance = this;
			BeforeStart();
			// The bundle is read from a resource embedded in this assembly. The using block
			// disposes the stream once LoadFromStream returns.
			using (Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("HoshinoEnforcer.miyowihoshinoenforcer"))
			{
				assetBundle = AssetBundle.LoadFromStream(manifestResourceStream);
			}
			// Defers the skin construction until RoR2's BodyCatalog is available, because the skin
			// needs the body prefab found through it.
			BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);
			// Detours Language.LoadStrings so that the skin's name token resolves after each
			// string load.
			HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), new Action<Action<Language>, Language>(LanguageLoadStrings));

			// Both calls need the loaded assetBundle. AfterStart builds Modifications that load
			// prefabs from it.
			ReplaceShaders();
			AfterStart();
			
		}


		private void BeforeStart()
		{
			// Subscribed here, before any skin exists, so MwSkinEvents.Init receives the event
			// raised when the skin is added.
			Enforcer2BodyDefHoshinoEnforcerSkinAddedEvent += MwSkinEvents.Init;
			BeforeStartDelegate += _DynamicSkinExtension.BeforeStart;
			// Each stage method adds its handler just before invoking the delegate. The stage is
			// called once, so the handler runs once.
			BeforeStartDelegate?.Invoke();
		}

		private void AfterStart()
		{
			Options.Init();
			AfterStartDelegate += _DynamicSkinExtension.AfterStart;
			AfterStartDelegate?.Invoke();
		}

		private static void BeforeBodyCatalogInit()
		{
			BeforeBodyCatalogDelegate += _DynamicSkinExtension.BeforeBodyCatalogInit;
			BeforeBodyCatalogDelegate?.Invoke();
		}

		private static void AfterBodyCatalogInit()
		{
			AfterBodyCatalogDelegate += _DynamicSkinExtension.AfterBodyCatalogInit;
			AfterBodyCatalogDelegate?.Invoke();
		}

		private static VoidDelegate BeforeStartDelegate;
		private static VoidDelegate AfterStartDelegate;
		private static VoidDelegate BeforeBodyCatalogDelegate;
		private static VoidDelegate AfterBodyCatalogDelegate;
		public delegate void VoidDelegate();


		/// <summary>
		/// The three material paths are the same ones the renderer infos in
		/// AddEnforcer2BodyDefHoshinoEnforcerSkin load.
		/// </summary>
		private static void ReplaceShaders()
		{
			LoadMaterialsWithReplacedShader(
			"RoR2/Base/Shaders/HGStandard.shader",
			"Assets/Skins/HoshinoEnforcer/Skin/matHoshinoEnforcerBody.mat",
			"Assets/Skins/HoshinoEnforcer/Skin/matHoshinoEnforcerWeapon.mat",
			"Assets/Skins/HoshinoEnforcer/Skin/matHoshinoEnforcerShield.mat"
			);

		}

		private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
		{
			// Loads the game's shader synchronously through Addressables, blocking until it is
			// ready, so every material below gets a loaded shader.
			Shader shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
			foreach (string materialPath in materialPaths)
			{
				// Each path must exist in the bundle. A missing material yields null, and the
				// shader assignment on the next line then throws.
				Material material = assetBundle.LoadAsset<Material>(materialPath);
				material.shader = shader;
				materialsWithRoRShader.Add(material);
			}
		}

		private static void LanguageLoadStrings(Action<Language> orig, Language self)
		{
			// The original runs first, so the language's own strings are loaded before this token
			// is set. The skin name then shows "Hoshino".
			orig(self);
			self.SetStringByToken("JALLANOR_SKIN_DEFHOSHINOENFORCER_NAME", "Hoshino");
		}

		private static void BodyCatalogInit()
		{
			// Subscribes onSkinAdded first, then builds and adds the skin, whose event reaches
			// that handler, then runs the currently empty after-stage.
			BeforeBodyCatalogInit();
			AddEnforcer2BodyDefHoshinoEnforcerSkin();
			AfterBodyCatalogInit();
		}
		private static void Enforcer2BodyDefHoshinoEnforcerSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
		{
			// The event is invoked directly. It depends on the subscription made in BeforeStart,
			// which exists before any skin can be added.
			Enforcer2BodyDefHoshinoEnforcerSkinAddedEvent(Instance, new SkinAddedArgs(skinDef, bodyPrefab));
		}

		/// <summary>
		/// Builds the SkinDef and its SkinDefParams and appends the skin to the body's controller.
		/// Any failure before the append returns or throws, so the controller's skins array stays
		/// unchanged. A TryCatchThrow failure is logged with its field label, and an
		/// ElementException also gives its index.
		/// </summary>
		private static void AddEnforcer2BodyDefHoshinoEnforcerSkin()
		{
			string bodyName = "Enforcer2Body";
			string skinName = "DefHoshinoEnforcer";
			try
			{
				//get prefab of the body we want to add the skin to
				GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);

				//errors if the body doesn't exist (not getting found)
				if (!bodyPrefab)
				{
					// A missing body, locator or controller is logged as a warning and stops the
					// method without throwing.
					InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist");
					return;
				}

				//get modelLocator component from the body (which has a reference to the model)
				ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();

				//error if the modelLocator isn't found
				if (!modelLocator)
				{
					InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelLocator\" component");
					return;
				}

				//get model and SkinController components from the body model
				GameObject model = modelLocator.modelTransform.gameObject;
				// Uses Unity's boolean conversion of the GameObject, so a null or destroyed model
				// gives a null controller and the warning below.
				ModelSkinController skinController = model ? model.GetComponent<ModelSkinController>() : null;

				//error if the skinController component isn't found
				if (!skinController)
				{
					InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelSkinController\" component");
					return;
				}
				// Passing true includes inactive children, so renderers on disabled objects can
				// still be matched by name.
				Renderer[] rendererArray = model.GetComponentsInChildren<Renderer>(true);
				Light[] lightsArray = model.GetComponentsInChildren<Light>(true);

				SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
				SkinDefParams skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
				// The meshes, materials and activations below go on skinParams. The SkinDef holds
				// them only through this reference.
				skin.skinDefParams = skinParams;

				TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\HoshinoEnforcer\Icons\DefHoshinoEnforcerIcon.png"));
				skin.name = skinName;
				skin.nameToken = "JALLANOR_SKIN_DEFHOSHINOENFORCER_NAME";
				skin.rootObject = model;
				// Reads skins[0] before the array is resized, so the base skin is the controller's
				// original first skin. An empty or null skins array throws an ElementException
				// with index 0.
				TryCatchThrow("Base Skins", () => skin.baseSkins = new[]
				{
						ThrowIfOutOfBounds(index: 0, "Index 0 is out of bounds of skins array", skinController.skins, elementIndex: 0),
				});

				TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);
				// Turns off the "FootLights" and "ShoulderLights" renderer objects for this skin.
				// Example: if "ShoulderLights" is missing, ThrowIfNull(1, ...) throws, and the log
				// reads "Field causing issue: Game Object Activations, element: 1".
				TryCatchThrow("Game Object Activations", () => skinParams.gameObjectActivations = new[]
				{
						new SkinDefParams.GameObjectActivation
						{
							gameObject = ThrowIfNull(0, "There is no renderer with the name \"FootLights\"", rendererArray.FirstOrDefault(r => r.name == "FootLights") ).gameObject,
							shouldActivate = false,
							spawnPrefabOnModelObject = false
						},
						new SkinDefParams.GameObjectActivation
						{
							gameObject = ThrowIfNull(1, "There is no renderer with the name \"ShoulderLights\"", rendererArray.FirstOrDefault(r => r.name == "ShoulderLights") ).gameObject,
							shouldActivate = false,
							spawnPrefabOnModelObject = false
						},
				});

				// Pairs each of the three base renderers with its bundle material. The index
				// passed to ThrowIfNull is that entry's position, and it is reported in the log.
				TryCatchThrow("Renderer Infos", () => skinParams.rendererInfos = new[]
				{
						new CharacterModel.RendererInfo
						{
							defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/HoshinoEnforcer/Skin/matHoshinoEnforcerBody.mat"),
							defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
							ignoreOverlays = false,
							renderer = ThrowIfNull(0, "There is no renderer with the name \"Enforcer_geo\"", rendererArray.FirstOrDefault(r => r.name == "Enforcer_geo"))
						},

						new CharacterModel.RendererInfo
						{
							defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/HoshinoEnforcer/Skin/matHoshinoEnforcerWeapon.mat"),
							defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
							ignoreOverlays = false,
							renderer = ThrowIfNull(1, "There is no renderer with the name \"Enforcer_Gun_low\"", rendererArray.FirstOrDefault(r => r.name == "Enforcer_Gun_low"))
						},

						new CharacterModel.RendererInfo
						{
							defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/HoshinoEnforcer/Skin/matHoshinoEnforcerShield.mat"),
							defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
							ignoreOverlays = false,
							renderer = ThrowIfNull(2, "There is no renderer with the name \"Enforcer_Shield_low\"", rendererArray.FirstOrDefault(r => r.name == "Enforcer_Shield_low"))
						},
				});

				// Replaces the meshes on the same three renderers, matched by the same names as
				// the renderer infos, so each renderer gets a mesh and a material from the bundle.
				TryCatchThrow("Mesh Replacements", () => skinParams.meshReplacements = new[]
				{
						new SkinDefParams.MeshReplacement
						{
							mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\HoshinoEnforcer\Meshes\HoshinoBodyMesh.mesh"),
							renderer = ThrowIfNull(0, "There is no renderer with the name \"Enforcer_geo\"", rendererArray.FirstOrDefault(r => r.name == "Enforcer_geo"))
						},

						new SkinDefParams.MeshReplacement
						{
							mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\HoshinoEnforcer\Meshes\HoshinoWeaponMesh.mesh"),
							renderer = ThrowIfNull(1, "There is no renderer with the name \"Enforcer_Gun_low\"", rendererArray.FirstOrDefault(r => r.name == "Enforcer_Gun_low"))
						},

						new SkinDefParams.MeshReplacement
						{
							mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\HoshinoEnforcer\Meshes\HoshinoShieldMesh.mesh"),
							renderer = ThrowIfNull(2, "There is no renderer with the name \"Enforcer_Shield_low\"", rendererArray.FirstOrDefault(r => r.name == "Enforcer_Shield_low"))
						},
				});


				// Empty arrays rather than nulls are assigned, so this skin defines no light,
				// minion or projectile ghost replacements.
				TryCatchThrow("Light Infos", () => skinParams.lightReplacements = new CharacterModel.LightInfo[]
				{

				});

				TryCatchThrow("Minion Skin Replacements", () => skinParams.minionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>());

				TryCatchThrow("Projectile Ghost Replacements", () => skinParams.projectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>());

				// Reallocate skinController.skins with one larger size
				Array.Resize(ref skinController.skins, skinController.skins.Length + 1);

				// Put the skin at the end of the array
				skinController.skins[skinController.skins.Length - 1] = skin;

				// Raised only after the skin is in the controller, so MwSkinEvents.Init and the
				// manager see a skin that has already been added.
				Enforcer2BodyDefHoshinoEnforcerSkinAdded(skin, bodyPrefab);
			}
			catch (FieldException ex)
			{
				// An ElementException inside means a specific entry failed, and its index and
				// message are logged. Any other inner exception logs only the field label.
				if (ex.InnerException is ElementException elementException)
				{
					InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
					InstanceLogger.LogWarning($"Field causing issue: {ex.Message}, element: {elementException.Index}");
					InstanceLogger.LogWarning(elementException.Message);
					InstanceLogger.LogError(ex.InnerException);
				}
				else
				{
					InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
					InstanceLogger.LogWarning($"Field causing issue: {ex.Message}");
					InstanceLogger.LogError(ex.InnerException);
				}
			}
			catch (Exception ex)
			{
				// Catches failures outside any TryCatchThrow call, such as an exception thrown
				// while reading modelTransform or during the array resize.
				InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
				InstanceLogger.LogError(ex);
			}




		}

		/// <summary>
		/// Returns the value unchanged unless it equals expected. In that case it throws an
		/// ElementException carrying the given index and message.
		/// </summary>
		private static T ThrowIfEquals<T>(int index, string message, T value, T expected) where T : Enum
		{
			if (value.Equals(expected))
			{
				throw new ElementException(index, message);
			}
			return value;
		}

		private static T ThrowIfOutOfBounds<T>(int index, string message, T[] array, int elementIndex) where T : class
		{
			// Throws when the array is null or too short. For example, Length 0 with elementIndex
			// 0 fails because 0 <= 0. Otherwise it returns array[elementIndex].
			return array == null || array.Length <= elementIndex ? throw new ElementException(index, message) : array[elementIndex];
		}

		private static T ThrowIfNull<T>(int index, string message, T value) where T : class
		{
			// Lets a lookup be checked inside an object initializer. It returns the value or
			// throws an ElementException with the index that the log reports.
			return value == null ? throw new ElementException(index, message) : value;
		}

		private static void TryCatchThrow(string message, Action action)
		{
			try
			{
				// Whatever the action throws is rethrown as a FieldException labelled with
				// message, which keeps the original as InnerException for the outer catch to
				// inspect.
				action?.Invoke();
			}
			catch (Exception ex)
			{
				throw new FieldException(message, ex);
			}
		}

		private static void TryAddComponent<T>(GameObject obj) where T : Component
		{
			// Adds T only when obj is not null and has no T component, so it never adds a second
			// component of that type.
			if (obj != null && obj.GetComponent<T>() is null)
			{
				obj.AddComponent<T>();
			}
		}
	}

}

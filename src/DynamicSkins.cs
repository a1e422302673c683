/*
 * Adds accessory prefabs to a model when a registered skin is applied, and takes them off when any
 * other skin is applied. Callers must register SkinDefs with AddSkinDef, and Modification entries
 * per skin name token with AddModification, before the skin is applied. SkinDefApply receives the
 * original apply as orig, as a hook does, and calls it first. For a registered skin whose token
 * has modifications, it places each prefab under its parent bone and inserts the prefab's
 * transforms into the model's own skinned renderers at the entry's bone index. It also adds
 * DynamicBone physics and colliders from the entry's DynamicBoneData. What it added is kept per
 * model in accessoriesByModel, so a later unregistered skin can undo it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace DynamicSkins
{
	/// <summary>
	/// One accessory: a prefab placed under the bone named parentName. When affectsBaseModel is
	/// set, its transforms are inserted into the base renderers' bones at boneIndex.
	/// dynamicBoneData, set after construction, adds bone physics when it is not null.
	/// </summary>
	public class Modification
	{
		public string prefabName;
		public string parentName;
		public string bodyName;
		public string skinNameToken;
		public int boneIndex;
		public bool affectsBaseModel;
		public GameObject prefab;
		public DynamicBoneData dynamicBoneData;

		public Modification(string prefabName, string parentName, string bodyName, string skinNameToken, int boneIndex, bool affectsBaseModel, AssetBundle assetBundle)
		{
			this.prefabName = prefabName;
			this.parentName = parentName;
			this.bodyName = bodyName;
			this.skinNameToken = skinNameToken;
			this.boneIndex = boneIndex;
			this.affectsBaseModel = affectsBaseModel;
			// The prefab is loaded from the bundle only once, here. A name the bundle lacks leaves
			// it null; Instantiate then throws when the skin is applied, and SkinDefApply logs the
			// failure.
			prefab = assetBundle.LoadAsset<GameObject>(prefabName);
		}
	}

	/// <summary>
	/// Settings copied one to one onto the DynamicBone added to an accessory. rootBoneName and
	/// exclusions are names looked up inside the accessory; collider bone names are looked up
	/// inside the model.
	/// </summary>
	public class DynamicBoneData
	{
		public string rootBoneName;
		public float damping;
		public AnimationCurve dampingCurve;
		public float elasticity;
		public AnimationCurve elasticityCurve;
		public float stiffness;
		public AnimationCurve stiffnessCurve;
		public float inert;
		public AnimationCurve inertCurve;
		public float radius;
		public AnimationCurve radiusCurve;
		public float endLength;
		public Vector3 endOffset;
		public Vector3 gravity;
		public Vector3 force;
		/// <summary>
		/// colliders and exclusions must both be non-null whenever dynamicBoneData is set, because
		/// AddAccessory iterates both; an exclusion name that matches nothing adds a null entry.
		/// </summary>
		public List<DynamicBoneColliderData> colliders;
		public List<string> exclusions;
		public DynamicBone.FreezeAxis freezeAxis;

		public DynamicBoneData(string rootBoneName, float damping, AnimationCurve dampingCurve, float elasticity, AnimationCurve elasticityCurve, float stiffness, AnimationCurve stiffnessCurve, float inert, AnimationCurve inertCurve, float radius, AnimationCurve radiusCurve, float endLength, Vector3 endOffset, Vector3 gravity, Vector3 force, List<DynamicBoneColliderData> colliders, List<string> exclusions, DynamicBone.FreezeAxis freezeAxis)
		{
			this.rootBoneName = rootBoneName;
			this.damping = damping;
			this.dampingCurve = dampingCurve;
			this.elasticity = elasticity;
			this.elasticityCurve = elasticityCurve;
			this.stiffness = stiffness;
			this.stiffnessCurve = stiffnessCurve;
			this.inert = inert;
			this.inertCurve = inertCurve;
			this.radius = radius;
			this.radiusCurve = radiusCurve;
			this.endLength = endLength;
			this.endOffset = endOffset;
			this.gravity = gravity;
			this.force = force;
			this.colliders = colliders;
			this.exclusions = exclusions;
			this.freezeAxis = freezeAxis;
		}
	}

	/// <summary>
	/// boneName is searched for across the whole model, so the collider is placed on one of the
	/// model's own bones rather than inside the accessory.
	/// </summary>
	public class DynamicBoneColliderData
	{
		public string boneName;
		public DynamicBoneCollider.Direction direction;
		public Vector3 center;
		public DynamicBoneCollider.Bound bound;
		public float radius;
		public float height;

		public DynamicBoneColliderData(string boneName, DynamicBoneCollider.Direction direction, Vector3 center, DynamicBoneCollider.Bound bound, float radius, float height)
		{
			this.boneName = boneName;
			this.direction = direction;
			this.center = center;
			this.bound = bound;
			this.radius = radius;
			this.height = height;
		}
	}

	public class DynamicSkinManager
	{
		/// <summary>
		/// Records what one Modification added to a model, so RemoveAccessories can undo it: the
		/// instance, every transform inserted into the base renderers, and the colliders placed on
		/// model bones.
		/// </summary>
		private class Accessory
		{
			public GameObject instance;
			public Transform[] bones;
			public List<DynamicBoneCollider> colliders = new List<DynamicBoneCollider>();
		}

		/// <summary>
		/// Keyed by skin name token, then by bone index; SortedList keeps the indices ascending,
		/// and Add throws ArgumentException when one token gets the same index twice.
		/// </summary>
		private readonly Dictionary<string, SortedList<int, Modification>> modifications = new Dictionary<string, SortedList<int, Modification>>();
		/// <summary>
		/// The applied SkinDef is checked against this list by reference, and accessories are added
		/// only for skins in it.
		/// </summary>
		private readonly List<SkinDef> skinDefs = new List<SkinDef>();
		/// <summary>
		/// A model's key stays from the first apply of a registered skin until an unregistered skin
		/// is applied. Applying a registered skin again adds nothing, even when it is a different
		/// registered skin.
		/// </summary>
		private readonly Dictionary<GameObject, List<Accessory>> accessoriesByModel = new Dictionary<GameObject, List<Accessory>>();
		public ManualLogSource InstanceLogger;

		public void AddModification(string skinNameToken, int boneIndex, Modification modification)
		{
			if (!modifications.TryGetValue(skinNameToken, out var skinModifications))
			{
				modifications[skinNameToken] = skinModifications = new SortedList<int, Modification>();
			}
			skinModifications.Add(boneIndex, modification);
		}

		public void AddSkinDef(SkinDef skinDef)
		{
			skinDefs.Add(skinDef);
		}

		/// <summary>
		/// orig runs first and its enumerator is returned unchanged; accessories are added or
		/// removed as soon as orig returns, before the caller steps through that enumerator.
		/// </summary>
		public IEnumerator SkinDefApply(Func<SkinDef, GameObject, List<AssetReferenceT<Material>>, List<AssetReferenceT<Mesh>>, int, IEnumerator> orig, SkinDef self, GameObject modelObject, List<AssetReferenceT<Material>> localMaterialOverrides, List<AssetReferenceT<Mesh>> localMeshOverrides, int loadOutMask)
		{
			IEnumerator result = orig(self, modelObject, localMaterialOverrides, localMeshOverrides, loadOutMask);
			// Any other skin undoes what this model wears: applying the default skin after a
			// registered one removes its accessories and its inserted bones.
			if (!skinDefs.Contains(self))
			{
				if (accessoriesByModel.TryGetValue(modelObject, out var accessories))
				{
					RemoveAccessories(modelObject, accessories);
					accessoriesByModel.Remove(modelObject);
				}
			}
			else if (!accessoriesByModel.ContainsKey(modelObject) && modifications.TryGetValue(self.nameToken, out var skinModifications))
			{
				// The list is stored before the loop, so if one modification throws, the
				// accessories added before it stay recorded and are removed later; the remaining
				// modifications are skipped.
				var accessories = accessoriesByModel[modelObject] = new List<Accessory>();
				try
				{
					// In bone index order, so each accessory's bones land at its own index.
					foreach (Modification modification in skinModifications.Values)
					{
						// Worked example: A at index 215 with 3 transforms, B at 220. A goes first
						// and fills 215 to 217, then B lands at 220. Had B gone first, inserting A
						// would have pushed B to 223.
						accessories.Add(AddAccessory(modelObject, modification));
					}
				}
				catch (Exception ex)
				{
					// InstanceLogger must be set before any apply fails, because the catch writes
					// through it.
					InstanceLogger.LogWarning($"Failed to add the accessories of \"{self.name}\" to \"{modelObject.name}\"");
					InstanceLogger.LogError(ex);
				}
			}
			return result;
		}

		private static Accessory AddAccessory(GameObject model, Modification modification)
		{
			GameObject instance = UnityEngine.Object.Instantiate(modification.prefab, FindBone(model.transform, modification.parentName));
			// Every transform of the instance, its root first, in GetComponentsInChildren order;
			// this whole set goes into the renderers and later comes out again.
			var accessory = new Accessory { instance = instance, bones = instance.GetComponentsInChildren<Transform>(true) };
			if (modification.affectsBaseModel)
			{
				foreach (SkinnedMeshRenderer renderer in BaseRenderers(model))
				{
					List<Transform> bones = renderer.bones.ToList();
					// Each base renderer gets the same transforms at boneIndex: 233 bones,
					// boneIndex 215 and 5 transforms give 238 bones, the new ones at 215 to 219.
					// An index past the bone count makes InsertRange throw.
					bones.InsertRange(modification.boneIndex, accessory.bones);
					renderer.bones = bones.ToArray();
				}
			}
			DynamicBoneData data = modification.dynamicBoneData;
			if (data != null)
			{
				DynamicBone dynamicBone = instance.AddComponent<DynamicBone>();
				// Looked up inside the accessory; a name the accessory lacks leaves m_Root null.
				dynamicBone.m_Root = FindBone(instance.transform, data.rootBoneName);
				dynamicBone.m_Damping = data.damping;
				dynamicBone.m_DampingDistrib = data.dampingCurve;
				dynamicBone.m_Elasticity = data.elasticity;
				dynamicBone.m_ElasticityDistrib = data.elasticityCurve;
				dynamicBone.m_Stiffness = data.stiffness;
				dynamicBone.m_StiffnessDistrib = data.stiffnessCurve;
				dynamicBone.m_Inert = data.inert;
				dynamicBone.m_InertDistrib = data.inertCurve;
				dynamicBone.m_Radius = data.radius;
				dynamicBone.m_RadiusDistrib = data.radiusCurve;
				dynamicBone.m_EndLength = data.endLength;
				dynamicBone.m_EndOffset = data.endOffset;
				dynamicBone.m_Gravity = data.gravity;
				dynamicBone.m_Force = data.force;
				dynamicBone.m_FreezeAxis = data.freezeAxis;
				dynamicBone.m_Exclusions = data.exclusions.Select(name => FindBone(instance.transform, name)).ToList();
				foreach (DynamicBoneColliderData colliderData in data.colliders)
				{
					// The collider goes on a model bone, not inside the instance, so destroying
					// the instance would not remove it; it is recorded in accessory.colliders for
					// that reason.
					DynamicBoneCollider collider = FindBone(model.transform, colliderData.boneName).gameObject.AddComponent<DynamicBoneCollider>();
					collider.m_Direction = colliderData.direction;
					collider.m_Center = colliderData.center;
					collider.m_Bound = colliderData.bound;
					collider.m_Radius = colliderData.radius;
					collider.m_Height = colliderData.height;
					dynamicBone.m_Colliders.Add(collider);
					accessory.colliders.Add(collider);
				}
			}
			return accessory;
		}

		private static void RemoveAccessories(GameObject model, List<Accessory> accessories)
		{
			// Collects every transform that this model's accessories inserted into one set, so
			// each renderer's bones are filtered in a single pass that keeps the order of the
			// rest.
			var added = new HashSet<Transform>(accessories.SelectMany(a => a.bones));
			foreach (SkinnedMeshRenderer renderer in BaseRenderers(model))
			{
				renderer.bones = renderer.bones.Where(bone => !added.Contains(bone)).ToArray();
			}
			foreach (Accessory accessory in accessories)
			{
				// Object.Destroy takes effect at the end of the frame, so these components and
				// instances still exist for the rest of the current one.
				accessory.colliders.ForEach(UnityEngine.Object.Destroy);
				UnityEngine.Object.Destroy(accessory.instance);
			}
		}

		// The skinned mesh renderers directly under the model.
		private static IEnumerable<SkinnedMeshRenderer> BaseRenderers(GameObject model)
		{
			// Excludes renderers inside an accessory or deeper in the hierarchy, so bones are
			// inserted into or removed from only the model's own parts.
			return model.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(renderer => renderer.transform.parent == model.transform);
		}

		private static Transform FindBone(Transform root, string boneName)
		{
			// Returns the first transform, root included, whose name matches exactly, in
			// GetComponentsInChildren order; gives null when none matches, and with duplicate
			// names the first one wins.
			return root.gameObject.GetComponentsInChildren<Transform>(true).FirstOrDefault(bone => bone.name == boneName);
		}
	}
}

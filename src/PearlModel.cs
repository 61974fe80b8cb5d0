/*
 * Builds one textured sphere mesh and material on first use and attaches them to new child objects
 * as a pearl model. Attach calls EnsureAssets, which turns PearlModelData's flat arrays into a
 * Mesh and a point-filtered Texture2D, picks the first shader found, and sets only the material
 * properties that shader has. The mesh and material live in static fields and are shared by every
 * attached renderer.
 */
using System;using UnityEngine;namespace ZALDEDEX.EnderPearl
{
 internal static class PearlModel
 {
  /// <summary>
  /// Shared by every model; renderers use sharedMesh and sharedMaterial, so changing either changes
  /// every pearl.
  /// </summary>
  static Mesh mesh;static Material material;
  internal static GameObject Attach(Transform parent,float diameter)
  {
   EnsureAssets();
   // Takes the parent's layer so it renders with it; SetParent with false keeps a zero local pose.
   var go=new GameObject("Pearl 3D model"){layer=parent.gameObject.layer};go.transform.SetParent(parent,false);
   go.transform.localScale=Vector3.one*diameter;
   go.AddComponent<MeshFilter>().sharedMesh=mesh;
   var r=go.AddComponent<MeshRenderer>();r.sharedMaterial=material;
   r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On;r.receiveShadows=true;
   r.lightProbeUsage=UnityEngine.Rendering.LightProbeUsage.BlendProbes;
   r.reflectionProbeUsage=UnityEngine.Rendering.ReflectionProbeUsage.BlendProbes;
   return go;
  }
  static void EnsureAssets()
  {
   // Rebuilds when either asset is missing or destroyed, since Unity's null check also covers
   // destroyed objects.
   if(mesh&&material)return;
   // The first of these shaders that exists is used, with the textured Standard shader first.
   Shader shader=Shader.Find("Standard")??Shader.Find("Legacy Shaders/Diffuse")??Shader.Find("Unlit/Texture");
   if(!shader)throw new InvalidOperationException("No supported opaque shader available for the pearl model.");
   var data=PearlModelData.Create();
   // Positions and normals are flat x,y,z triples and UVs flat u,v pairs; 30 position floats give
   // 10 vertices.
   Vector3[] vertices=new Vector3[data.Positions.Length/3],normals=new Vector3[vertices.Length];
   Vector2[] uv=new Vector2[vertices.Length];
   for(int i=0;i<vertices.Length;i++)
   {
    vertices[i]=new Vector3(data.Positions[i*3],data.Positions[i*3+1],data.Positions[i*3+2]);
    normals[i]=new Vector3(data.Normals[i*3],data.Normals[i*3+1],data.Normals[i*3+2]);
    uv[i]=new Vector2(data.UV[i*2],data.UV[i*2+1]);
   }
   mesh=new Mesh{name="Ender Pearl sphere (96 x 48)",vertices=vertices,normals=normals,uv=uv,triangles=data.Triangles};
   // UploadMeshData(true) drops the CPU copy, so the mesh cannot be read or edited from script
   // afterwards.
   mesh.RecalculateBounds();mesh.UploadMeshData(true);
   var texture=new Texture2D(PearlModelData.TextureWidth,PearlModelData.TextureHeight,TextureFormat.RGBA32,true){name="Ender Pearl teal glaze",filterMode=FilterMode.Point,wrapModeU=TextureWrapMode.Repeat,wrapModeV=TextureWrapMode.Clamp,anisoLevel=2};
   // Apply(true,true) builds the mipmaps and then makes the texture unreadable from script.
   texture.SetPixelData(data.Pixels,0);texture.Apply(true,true);
   material=new Material(shader){name="Ender Pearl polished teal",mainTexture=texture};
   // Fallback shaders lack these properties, so each is set only when present.
   if(material.HasProperty("_Color"))material.SetColor("_Color",Color.white);
   if(material.HasProperty("_Metallic"))material.SetFloat("_Metallic",PearlModelData.Metallic);
   if(material.HasProperty("_Glossiness"))material.SetFloat("_Glossiness",PearlModelData.Smoothness);
   if(material.HasProperty("_EmissionMap")&&material.HasProperty("_EmissionColor"))
   {material.EnableKeyword("_EMISSION");material.SetTexture("_EmissionMap",texture);material.SetColor("_EmissionColor",Color.white*PearlModelData.Emission);}
   // Keeps the cached assets across scene loads so the static fields do not point at destroyed
   // objects.
   if(Application.isPlaying)
   {
    UnityEngine.Object.DontDestroyOnLoad(mesh);
    UnityEngine.Object.DontDestroyOnLoad(texture);
    UnityEngine.Object.DontDestroyOnLoad(material);
   }
  }
 }
}

/*
 * Builds the pearl's art and sound in code. It makes a pixel-art icon, a particle burst and two
 * synthesized tones. Each asset is made on first use, cached in a static field and kept across
 * scene loads with DontDestroyOnLoad.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ZALDEDEX.EnderPearl;
internal static class PearlVisual {
 static Texture2D texture; static Material material; static Sprite icon; static AudioClip throwSound, teleportSound;
 internal static Sprite Icon {
  get {
   if(icon) return icon;
   var t=new Texture2D(32,32,TextureFormat.RGBA32,false){filterMode=FilterMode.Point}; texture=t;
   for(int y=0;y<32;y++) for(int x=0;x<32;x++) {
    // px and py place each pixel relative to the centre, scaled so the disc's radius is 14 pixels.
    // d is the squared distance, and d<1 is inside the disc.
    float px=(x-15.5f)/14f, py=(y-15.5f)/14f, d=px*px+py*py; Color c=Color.clear;
    if(d<1f) {
     // Quantize highlights so the pixel art stays readable at slot size.
     float light=Mathf.Round(Mathf.Clamp01(0.45f+0.4f*(-px+py)-0.25f*d)*6)/6; c=Color.Lerp(new Color(0.025f,0.1f,0.12f),new Color(0.25f,0.82f,0.65f),light);
     // The outer ring (d>0.8) is a dark rim. A small circle at (-0.34, 0.4) with radius 0.2 is a
     // pale highlight.
     if(d>0.8f) c=new Color(0.02f,0.08f,0.095f);
     if((px+0.34f)*(px+0.34f)+(py-0.4f)*(py-0.4f)<0.04f) c=new Color(.65f,1,.84f);
    }
    t.SetPixel(x,y,c);
   }
   t.Apply(); UnityEngine.Object.DontDestroyOnLoad(t);
   icon=Sprite.Create(t,new(0,0,32,32),new(.5f,.5f),32); UnityEngine.Object.DontDestroyOnLoad(icon); return icon;
  }
 }
 internal static void AddPearl(Transform parent,float size) { PearlModel.Attach(parent,size); }
 internal static void Burst(Vector3 position) {
  var g=new GameObject("Pearl portal particles"); g.transform.position=position; var p=g.AddComponent<ParticleSystem>(); p.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
  var main=p.main; main.loop=false; main.duration=1; main.startLifetime=.8f; main.startSpeed=0; main.startSize=.06f; main.startColor=new Color(.7f,.12f,1); main.simulationSpace=ParticleSystemSimulationSpace.World;
  // Emission and shape are turned off, so only the 32 manual Emit calls make particles.
  var emission=p.emission; emission.enabled=false; var shape=p.shape; shape.enabled=false;
  if(!material) { material=new Material(Shader.Find("Particles/Standard Unlit")??Shader.Find("Sprites/Default")); UnityEngine.Object.DontDestroyOnLoad(material); }
  p.GetComponent<ParticleSystemRenderer>().sharedMaterial=material; p.Play();
  // Particles start up to 2 m above the position and drift sideways with no vertical speed.
  for(int i=0;i<32;i++) p.Emit(new ParticleSystem.EmitParams { position=position+Vector3.up*Random.value*2, velocity=new(Random.Range(-1f,1f),0,Random.Range(-1f,1f)), startColor=new Color(Random.Range(.45f,.8f),.1f,1), startSize=.06f, startLifetime=Random.Range(.4f,1f) },1);
  // The object is destroyed after 1.5 s, which outlasts the longest particle life of 1 s.
  UnityEngine.Object.Destroy(g,1.5f);
 }
 internal static void Sound(Vector3 position,bool teleport) {
  var clip=teleport? teleportSound??=MakeSound(true) : throwSound??=MakeSound(false);
  // The throw pitch falls between 0.4/1.2≈0.33 and 0.4/0.8=0.5. Lower pitch plays longer, so the
  // clip length is divided by the pitch: 0.18 s at 0.4 lives 0.45+0.2=0.65 s.
  var g=new GameObject("Pearl audio"){transform={position=position}}; var s=g.AddComponent<AudioSource>(); s.clip=clip; s.spatialBlend=1; s.volume=teleport?.6f:.5f; s.minDistance=1; s.maxDistance=24; s.rolloffMode=AudioRolloffMode.Linear; s.pitch=teleport?1:.4f/(Random.value*.4f+.8f); s.Play(); UnityEngine.Object.Destroy(g,clip.length/s.pitch+.2f);
 }
 static AudioClip MakeSound(bool teleport) {
  // Fixed seeds make the noise the same on every build of a clip. The audio is mono at 22050 Hz;
  // the throw clip has 3969 samples.
  float seconds=teleport?.45f:.18f; int sampleCount=(int)(22050*seconds); var samples=new float[sampleCount]; var r=new System.Random(teleport?911:404);
  // The throw tone sweeps from 500 Hz to 150 Hz and the teleport tone from 1120 Hz to 220 Hz;
  // sin(πp)(1−p) fades each in and out.
  // The phase sums each sample's frequency, so the tone follows f; sin(t*f) would fall through 0 Hz.
  double phase=0; for(int i=0;i<samples.Length;i++) { double t=i/22050.0,p=t/seconds,f=teleport?220+900*(1-p)*(1-p):500-350*p; phase+=f/22050.0; samples[i]=(float)((System.Math.Sin(phase*System.Math.PI*2)*.3+(r.NextDouble()*2-1)*.25)*System.Math.Sin(System.Math.PI*p)*(1-p)); }
  var clip=AudioClip.Create(teleport?"Pearl teleport":"Pearl throw",samples.Length,1,22050,false); clip.SetData(samples,0); UnityEngine.Object.DontDestroyOnLoad(clip); return clip;
 }
}

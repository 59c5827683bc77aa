// Stand-in for the third-party Amplify Occlusion effect shipped with the game (ambient occlusion
// on the camera); nothing is rendered.
using UnityEngine;

public class AmplifyOcclusionEffect : MonoBehaviour
{
    public AmplifyOcclusion.SampleCountLevel SampleCount = AmplifyOcclusion.SampleCountLevel.Medium;
    public bool Downsample;
    public float Intensity = 1f;
    public float Radius = 2f;
}

public static class AmplifyOcclusion
{
    public enum SampleCountLevel
    {
        Low,
        Medium,
        High,
        VeryHigh
    }
}

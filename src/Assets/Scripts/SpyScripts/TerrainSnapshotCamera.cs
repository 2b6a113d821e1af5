/*
 * Saves a dedicated terrain camera's RenderTexture as a PNG under the project's data folder. The
 * camera and the cookie-free light start inactive. A capture swaps the cookie light for the clean
 * one, activates and renders the camera, saves, then reverts both. Capture spreads this over a
 * coroutine that waits one frame after activation, while CaptureImmediate does it all in one call.
 */
using System.Collections;
using System.IO;
using UnityEngine;

public class TerrainSnapshotCamera : MonoBehaviour
{
	[Header("Save Settings")]
	public string folderName = "Screenshots";
	public string fileName = "terrain_snapshot";
	public Camera terrainCamera;
	
	[Header("Lights Setup")]
	[Tooltip("Основной свет с Cookie материалом (облака)")]
	public Light mainDirectionalLight;
	[Tooltip("Второй свет без Cookie для чистого снимка")]
	public Light cleanDirectionalLight;
	
	private void Start()
	{
		if (terrainCamera != null)
		{
			// Kept inactive so the camera renders only during a capture.
			terrainCamera.gameObject.SetActive(false);
		}
		
		if (cleanDirectionalLight != null)
		{
			cleanDirectionalLight.gameObject.SetActive(false);
		}
	}
	
	public void Capture()
	{
		if (terrainCamera == null)
			return;
		
		StartCoroutine(CaptureRoutine());
	}
	
	public void CaptureImmediate()
	{
		if (terrainCamera == null)
			return;
		
		ToggleLights(true);
		terrainCamera.gameObject.SetActive(true);
		terrainCamera.Render();
		SaveRenderTexture();
		terrainCamera.gameObject.SetActive(false);
		ToggleLights(false);
		Debug.Log("Terrain captured (Immediate)");
	}
	
	private IEnumerator CaptureRoutine()
	{
		ToggleLights(true);
		terrainCamera.gameObject.SetActive(true);
		yield return null; // Ждём один кадр
		
		terrainCamera.Render();
		SaveRenderTexture();
		
		terrainCamera.gameObject.SetActive(false);
		ToggleLights(false);
		Debug.Log("Terrain captured");
	}
	
	private void ToggleLights(bool useCleanLight)
	{
		// If either light is unassigned, neither is toggled and the capture uses the current
		// lighting.
		if (mainDirectionalLight != null && cleanDirectionalLight != null)
		{
			// Основной свет: активен когда useCleanLight = false
			mainDirectionalLight.gameObject.SetActive(!useCleanLight);
			// Чистый свет: активен когда useCleanLight = true
			cleanDirectionalLight.gameObject.SetActive(useCleanLight);
		}
	}
	
	private void SaveRenderTexture()
	{
		RenderTexture rt = terrainCamera.targetTexture;
		if (rt == null)
		{
			Debug.LogError("No RenderTexture assigned!");
			return;
		}
		
		// ReadPixels reads from the active RenderTexture, so the target is made active here and
		// the previous one is restored afterward.
		RenderTexture previous = RenderTexture.active;
		RenderTexture.active = rt;
		
		// RGB24 drops the alpha channel from the saved image.
		Texture2D tex = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
		tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
		tex.Apply();
		
		RenderTexture.active = previous;
		
		// Инверсия гамма-коррекции (линейное -> гамма 2.2)
		Color[] pixels = tex.GetPixels();
		for (int i = 0; i < pixels.Length; i++)
		{
			// Color.gamma converts each linear value to gamma space before encoding.
			pixels[i] = pixels[i].gamma;
		}
		tex.SetPixels(pixels);
		tex.Apply();
		
		byte[] bytes = tex.EncodeToPNG();
		// The temporary texture is destroyed right away, since it is needed only for the PNG
		// bytes.
		DestroyImmediate(tex);
		
		// Путь к папке Screenshots в папке с проектом
		string folderPath = Path.Combine(Application.dataPath, folderName);
		if (!Directory.Exists(folderPath))
		{
			Directory.CreateDirectory(folderPath);
		}
		
		// Names resolve to the second, so two captures within one second write the same path and
		// the later one replaces the earlier.
		string timestamp = System.DateTime.Now.ToString("yyyyMMdd_HHmmss");
		string savePath = Path.Combine(folderPath, fileName + "_" + timestamp + ".png");
		File.WriteAllBytes(savePath, bytes);
		Debug.Log($"Saved PNG: {savePath}");
	}
}

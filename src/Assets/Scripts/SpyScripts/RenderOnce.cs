/*
 * Renders the assigned camera once at Start and then disables it so it stops rendering every
 * frame; Capture repeats the single render on demand.
 */
using UnityEngine;

	public class RenderOnce : MonoBehaviour
	{
		public Camera targetCamera;
		
		private void Start()
		{
			Capture();
		}
		
		public void Capture()
		{
			if (targetCamera != null)
			{
				targetCamera.Render();
				targetCamera.enabled = false;
			}
		}
	}

// Stand-in for Unity's Screen and ScreenOrientation, written from the project's callers: a phone screen
// (1080 x 1920, portrait) whose size and orientation a test or the start program may set.
namespace UnityEngine
{
	public enum ScreenOrientation
	{
		Unknown = 0,
		Portrait = 1,
		PortraitUpsideDown = 2,
		LandscapeLeft = 3,
		Landscape = 3,
		LandscapeRight = 4,
		AutoRotation = 5,
	}

	public static class Screen
	{
		static int s_Width = 1080;
		static int s_Height = 1920;
		static ScreenOrientation s_Orientation = ScreenOrientation.Portrait;
		static Rect? s_SafeArea;

		/// <summary>In pixels; settable here so a test can turn or resize the phone.</summary>
		public static int width
		{
			get { return s_Width; }
			set { s_Width = value; }
		}

		public static int height
		{
			get { return s_Height; }
			set { s_Height = value; }
		}

		public static float dpi { get; set; } = 420f;

		public static bool fullScreen { get; set; } = true;

		/// <summary>Setting a portrait orientation makes the screen taller than wide, a landscape one wider than tall.</summary>
		public static ScreenOrientation orientation
		{
			get { return s_Orientation; }
			set
			{
				s_Orientation = value;
				bool landscape = value == ScreenOrientation.LandscapeLeft || value == ScreenOrientation.LandscapeRight;
				bool portrait = value == ScreenOrientation.Portrait || value == ScreenOrientation.PortraitUpsideDown;
				if ((landscape && s_Width < s_Height) || (portrait && s_Width > s_Height))
				{
					int w = s_Width;
					s_Width = s_Height;
					s_Height = w;
				}
			}
		}

		public static bool autorotateToPortrait { get; set; } = true;
		public static bool autorotateToPortraitUpsideDown { get; set; } = true;
		public static bool autorotateToLandscapeLeft { get; set; } = true;
		public static bool autorotateToLandscapeRight { get; set; } = true;

		/// <summary>Seconds before the screen dims; -1 never, -2 the phone's setting.</summary>
		public static int sleepTimeout { get; set; } = -2;

		/// <summary>The whole screen unless set.</summary>
		public static Rect safeArea
		{
			get { return s_SafeArea ?? new Rect(0f, 0f, s_Width, s_Height); }
			set { s_SafeArea = value; }
		}

		public static void SetResolution(int width, int height, bool fullscreen)
		{
			s_Width = width;
			s_Height = height;
			fullScreen = fullscreen;
		}
	}
}

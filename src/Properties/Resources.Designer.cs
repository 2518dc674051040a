namespace Ceville.Properties
{
	[System.Diagnostics.DebuggerNonUserCode]
	[System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
	internal class Resources
	{
		private static global::System.Resources.ResourceManager resourceMan;

		private static global::System.Globalization.CultureInfo resourceCulture;

		[global::System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Resources.ResourceManager ResourceManager
		{
			get
			{
				if (object.ReferenceEquals(resourceMan, null))
				{
					global::System.Resources.ResourceManager resourceManager = (resourceMan = new global::System.Resources.ResourceManager("Ceville.Properties.Resources", typeof(Resources).Assembly));
				}
				return resourceMan;
			}
		}

		[global::System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Globalization.CultureInfo Culture
		{
			get
			{
				return resourceCulture;
			}
			set
			{
				resourceCulture = value;
			}
		}

		internal static global::System.Drawing.Bitmap ceville_picklanguage_backdrop
		{
			get
			{
				object obj = ResourceManager.GetObject("ceville_picklanguage_backdrop", resourceCulture);
				return (global::System.Drawing.Bitmap)obj;
			}
		}

		internal static global::System.Drawing.Bitmap ceville_picklanguage_eyes_center
		{
			get
			{
				object obj = ResourceManager.GetObject("ceville_picklanguage_eyes_center", resourceCulture);
				return (global::System.Drawing.Bitmap)obj;
			}
		}

		internal static global::System.Drawing.Bitmap ceville_picklanguage_eyes_left
		{
			get
			{
				object obj = ResourceManager.GetObject("ceville_picklanguage_eyes_left", resourceCulture);
				return (global::System.Drawing.Bitmap)obj;
			}
		}

		internal static global::System.Drawing.Bitmap ceville_picklanguage_eyes_right
		{
			get
			{
				object obj = ResourceManager.GetObject("ceville_picklanguage_eyes_right", resourceCulture);
				return (global::System.Drawing.Bitmap)obj;
			}
		}

		internal static global::System.Drawing.Bitmap ceville_picklanguage_flagger
		{
			get
			{
				object obj = ResourceManager.GetObject("ceville_picklanguage_flagger", resourceCulture);
				return (global::System.Drawing.Bitmap)obj;
			}
		}

		internal static global::System.Drawing.Bitmap ceville_picklanguage_flagger_mousedown
		{
			get
			{
				object obj = ResourceManager.GetObject("ceville_picklanguage_flagger_mousedown", resourceCulture);
				return (global::System.Drawing.Bitmap)obj;
			}
		}

		internal static global::System.Drawing.Bitmap ceville_picklanguage_flagger_mouseover
		{
			get
			{
				object obj = ResourceManager.GetObject("ceville_picklanguage_flagger_mouseover", resourceCulture);
				return (global::System.Drawing.Bitmap)obj;
			}
		}

		internal static global::System.Drawing.Bitmap ceville_picklanguage_flagusuk
		{
			get
			{
				object obj = ResourceManager.GetObject("ceville_picklanguage_flagusuk", resourceCulture);
				return (global::System.Drawing.Bitmap)obj;
			}
		}

		internal static global::System.Drawing.Bitmap ceville_picklanguage_flagusuk_mousedown
		{
			get
			{
				object obj = ResourceManager.GetObject("ceville_picklanguage_flagusuk_mousedown", resourceCulture);
				return (global::System.Drawing.Bitmap)obj;
			}
		}

		internal static global::System.Drawing.Bitmap ceville_picklanguage_flagusuk_mouseover
		{
			get
			{
				object obj = ResourceManager.GetObject("ceville_picklanguage_flagusuk_mouseover", resourceCulture);
				return (global::System.Drawing.Bitmap)obj;
			}
		}

		internal static global::System.Drawing.Bitmap splashscreen_pellara_en
		{
			get
			{
				object obj = ResourceManager.GetObject("splashscreen_pellara_en", resourceCulture);
				return (global::System.Drawing.Bitmap)obj;
			}
		}

		internal static global::System.Drawing.Bitmap splashscreen_ceville_de
		{
			get
			{
				object obj = ResourceManager.GetObject("splashscreen_ceville_de", resourceCulture);
				return (global::System.Drawing.Bitmap)obj;
			}
		}

		internal static global::System.Drawing.Bitmap splashscreen_ceville_en
		{
			get
			{
				object obj = ResourceManager.GetObject("splashscreen_ceville_en", resourceCulture);
				return (global::System.Drawing.Bitmap)obj;
			}
		}

		internal static global::System.Drawing.Bitmap splashscreen_cevilledemo_de
		{
			get
			{
				object obj = ResourceManager.GetObject("splashscreen_cevilledemo_de", resourceCulture);
				return (global::System.Drawing.Bitmap)obj;
			}
		}

		internal static global::System.Drawing.Bitmap splashscreen_cevilledemo_en
		{
			get
			{
				object obj = ResourceManager.GetObject("splashscreen_cevilledemo_en", resourceCulture);
				return (global::System.Drawing.Bitmap)obj;
			}
		}

		internal Resources()
		{
		}
	}
}

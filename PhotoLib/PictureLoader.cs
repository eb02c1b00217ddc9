/*
 * XAML markup extension that turns an image file name into a BitmapImage. Outside the designer,
 * when an application is running or ForceLoad is set, it first looks for the file in an Images
 * folder beside the entry assembly, and a file found there takes precedence. If that yields
 * nothing, it loads the same name as a resource packed into the application assembly.
 */
using System;
using System.Windows.Markup;
using System.Windows.Interop;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Threading;

namespace PhotoLib
{
    public class PictureLoader : MarkupExtension
    {
        /// <summary>
        /// Resolved once on first use and shared by every instance, so it stays fixed for the rest
        /// of the process.
        /// </summary>
        static string _imageFolder;

        public PictureLoader()
        {
        }

        public PictureLoader(string imageName, bool forceLoad = false)
        {
            this.ImageName = imageName;
            this.ForceLoad = forceLoad;
        }


        /// <summary>
        /// ConstructorArgument lets XAML map these properties back to the two-argument constructor.
        /// </summary>
        [ConstructorArgument("ImageName")]
        public string ImageName
        {
            get;
            set;
        }

        [ConstructorArgument("ForceLoad")]
        public bool ForceLoad
        {
            get;
            set;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            object result = null;
            DependencyObject targetObject = (serviceProvider.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget).TargetObject as DependencyObject;

            // A target that is not a DependencyObject, as inside a template, is not in design mode.
            if (targetObject != null && System.ComponentModel.DesignerProperties.GetIsInDesignMode(targetObject))
            {
            }
            else
            {
                // Application.Current is null when no WPF Application object exists; ForceLoad
                // skips that check so the disk folder is still searched.
                if (ForceLoad || Application.Current != null)
                {
                    if (string.IsNullOrEmpty(_imageFolder))
                    {
                        _imageFolder = Path.Combine( Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Images");
                    }

                    // For example, ImageName "logo.png" becomes "<entry assembly
                    // folder>\Images\logo.png".
                    string overridePath = System.IO.Path.Combine(_imageFolder, ImageName);
                    if (System.IO.File.Exists(overridePath))
                    {
                        try
                        {
                            // A file that fails to load leaves result null, so the packed resource
                            // is tried instead.
                            result = new BitmapImage(new Uri(overridePath, UriKind.Absolute));
                        }
                        catch
                        {
                            result = null;
                        }
                    }
                }
            }

            if (result == null)
            {
                // Reached in design mode, when no application is running and ForceLoad is false,
                // when the file is absent, or when loading it failed.
                string designTimePath = "pack://application:,,,/PixPosure;component/Images/" + ImageName;
                try
                {
                    result = new BitmapImage(new Uri(designTimePath));
                }
                catch
                {
                    result = null;
                }
            }

            // Null when neither the folder nor the packed resource yields an image.
            return result;
        }
    }
}

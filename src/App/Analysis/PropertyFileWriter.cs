/*
 * Writes a model description to a UTF-8 text file as a run of labelled lines, with the labels
 * taken from StringResources. The constructor either takes a path as given or picks a free name in
 * the temp folder, and FilePath reports that choice. Save then opens the file and writes a fixed
 * header, each line whose data is present, a colour line built through FormatColor, and a closing
 * line, followed by the description's ASCII representation. Save can be called more than once; by
 * default each call appends a further block to the same file.
 */
using Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;

namespace App.Analysis
{
    internal class PropertyFileWriter
    {
        private const string PropertyKeyword = "property";
        private const string EndPropertyKeyword = "endproperty";
        private const string FileVersionLine = "file_version 1.0";
        private const string CadNameKey = "cad_name ";
        private const string CadFilePathKey = "cad_file_path ";
        private const string ControlNameKey = "ctrl_name ";
        private const string ModelNameKey = "model_name ";
        private const string ModelUnitsKey = "model_units ";
        private const string ModelTypeKey = "model_type ";
        private const string ModelOrientationKey = "model_orientation ";
        private const string ModelVersionKey = "model_version ";
        private const string AssemblyNameKey = "assembly_name ";
        private const string AssemblyVersionKey = "assembly_version ";
        private const string MaterialAmbientKey = "material_ambient ";
        private const string MaterialDiffuseKey = "material_diffuse ";
        private const string MaterialSpecularKey = "material_specular ";
        private const string MaterialShininessKey = "material_shininess ";
        private const string BackgroundGradientKey = "background_gradient ";
        private const string BackgroundRgbColorKey = "background_rgb_color ";
        private const string InjectionLocationKey = "injection_location ";
        private const string InjectionLocationNormalKey = "injection_location_normal ";
        private const string PullDirectionLocationKey = "pull_direction_location ";
        private const string PullDirectionVectorKey = "pull_direction_vector ";
        private const string KryptonMaterialKey = "krypton_material ";
        private const string FileExtension = ".ctm";

        private readonly string mFilePath;
        private readonly ModelDescription mDescription;

        /// <summary>
        /// Stores the description and the path as given, without checking whether the file exists
        /// or whether the directory is writable.
        /// </summary>
        public PropertyFileWriter(ModelDescription description,
            string filePath)
        {
            mDescription = description;
            mFilePath = filePath;
        }

        /// <summary>
        /// Derives a temp-folder name from the CAD file's name, with its last extension dropped and
        /// its remaining dots turned into underscores, plus a resource suffix. For example,
        /// "C:\parts\gear.v2.stl" gives "gear.v2" and then "gear_v2".
        /// </summary>
        public PropertyFileWriter(ModelDescription description)
            : this(description,
              Path.Combine(Path.GetTempPath(),
                           Path.GetFileNameWithoutExtension(description.CadFilePath).Replace('.', '_')
                           + StringResources.DecryptString(7413)))
        {
            // baseName is taken once from the first candidate, so every retry appends the counter
            // to that same base (base1, base2, ...) rather than to the previous retry.
            string baseName = Path.GetFileNameWithoutExtension(mFilePath);
            uint counter = 0;

            // The loop stops at the first name that does not exist at this moment. Nothing is
            // created here; the file first appears when Save opens it.
            while (File.Exists(mFilePath))
            {
                // Assigning the readonly field is allowed here because this is still inside a
                // constructor.
                mFilePath = Path.Combine(Path.GetTempPath(),
                    baseName + (++counter).ToString()
                    + StringResources.DecryptString(7413));
            }
        }

        /// <summary>
        /// The path chosen at construction, which is where every Save call writes.
        /// </summary>
        public string FilePath
        {
            get { return mFilePath; }
        }

        /// <summary>
        /// Scales each channel from 0–255 to 0–1 and joins the three with a resource separator. For
        /// example, R=255, G=128, B=0 gives 1, 0.50196..., 0. The numbers are formatted with the
        /// current culture, not with STLExtensions.mCulture as the coordinates in Save are.
        /// </summary>
        protected string FormatColor(Color color)
        {
            // IsEmpty is true only for an unset Color such as Color.Empty, not for black. A caller
            // therefore gets "" only when no colour was assigned.
            if (color.IsEmpty)
            {
                return "";
            }

            return (color.R / 255.0).ToString()
                + StringResources.DecryptString(6580) + (color.G / 255.0)
                + StringResources.DecryptString(6580) + (color.B / 255.0);
        }

        /// <summary>
        /// With append true (the default), StreamWriter creates the file if it is missing and
        /// otherwise adds a new block after the existing content. With false, the file is
        /// overwritten.
        /// </summary>
        public void Save(bool append = true)
        {
            // The writer starts as null so that the finally block closes it only if the
            // StreamWriter constructor succeeded.
            StreamWriter writer = null;

            try
            {
                writer = new StreamWriter(FilePath, append, Encoding.UTF8);

                // These header lines are written on every call. A null property joins as an empty
                // string, which leaves a line holding only its label.
                writer.WriteLine(StringResources.DecryptString(6583));
                writer.WriteLine(StringResources.DecryptString(6600));
                writer.WriteLine(StringResources.DecryptString(6633) + mDescription.CadName);
                writer.WriteLine(StringResources.DecryptString(6652) + mDescription.CadFilePath);
                writer.WriteLine(StringResources.DecryptString(6681) + mDescription.ControlName);
                writer.WriteLine(StringResources.DecryptString(6702) + mDescription.ModelName);
                writer.WriteLine(StringResources.DecryptString(6725) + mDescription.ModelUnits);
                writer.WriteLine(StringResources.DecryptString(6748) + mDescription.ModelType);

                IList<Vertex> locations = mDescription.InjectionLocations;

                // A null or empty location list writes no injection lines, and the normals are
                // then never read.
                if (locations != null && locations.Count > 0)
                {
                    var normals = mDescription.InjectionNormals;
                    // Normals are used only when their count matches the locations exactly. With 3
                    // locations and 2 normals, all three locations are written and no normals are.
                    bool hasNormals = normals != null && normals.Count == locations.Count;

                    for (int i = 0; i < locations.Count; ++i)
                    {
                        // Each location is followed at once by its own normal, so the two kinds of
                        // line alternate. Coordinates are formatted with STLExtensions.mCulture
                        // rather than the current culture.
                        writer.WriteLine(string.Format(StringResources.DecryptString(6773),
                            StringResources.DecryptString(6804), locations[i].X.ToString(STLExtensions.mCulture),
                            locations[i].Y.ToString(STLExtensions.mCulture), locations[i].Z.ToString(STLExtensions.mCulture)));

                        if (hasNormals)
                        {
                            writer.WriteLine(string.Format(StringResources.DecryptString(6773),
                            StringResources.DecryptString(6843), normals[i].X.ToString(STLExtensions.mCulture),
                            normals[i].Y.ToString(STLExtensions.mCulture), normals[i].Z.ToString(STLExtensions.mCulture)));
                        }
                    }
                }

                // From here on, each optional value is written only when it is present, and always
                // in this fixed order.
                if (!string.IsNullOrEmpty(mDescription.KryptonMaterial))
                {
                    writer.WriteLine(StringResources.DecryptString(6896) + mDescription.KryptonMaterial);
                }

                if (mDescription.PullDirectionLocation != null)
                {
                    writer.WriteLine(string.Format(StringResources.DecryptString(6773),
                        StringResources.DecryptString(6931), mDescription.PullDirectionLocation.X.ToString(STLExtensions.mCulture),
                                                                   mDescription.PullDirectionLocation.Y.ToString(STLExtensions.mCulture),
                                                                   mDescription.PullDirectionLocation.Z.ToString(STLExtensions.mCulture)));
                }

                if (mDescription.PullDirectionVector != null)
                {
                    writer.WriteLine(string.Format(StringResources.DecryptString(6773),
                        StringResources.DecryptString(6980), mDescription.PullDirectionVector.X.ToString(STLExtensions.mCulture),
                                                                   mDescription.PullDirectionVector.Y.ToString(STLExtensions.mCulture),
                                                                   mDescription.PullDirectionVector.Z.ToString(STLExtensions.mCulture)));
                }

                if (!string.IsNullOrEmpty(mDescription.ModelOrientation))
                {
                    writer.WriteLine(StringResources.DecryptString(7025) + mDescription.ModelOrientation);
                }

                if (!string.IsNullOrEmpty(mDescription.AssemblyName))
                {
                    writer.WriteLine(StringResources.DecryptString(7062) + mDescription.AssemblyName);
                }

                if (!string.IsNullOrEmpty(mDescription.AssemblyVersion))
                {
                    writer.WriteLine(StringResources.DecryptString(7091) + mDescription.AssemblyVersion);
                }

                if (!string.IsNullOrEmpty(mDescription.MaterialAmbient))
                {
                    writer.WriteLine(StringResources.DecryptString(7120) + mDescription.MaterialAmbient);
                }

                if (!string.IsNullOrEmpty(mDescription.MaterialDiffuse))
                {
                    writer.WriteLine(StringResources.DecryptString(7155) + mDescription.MaterialDiffuse);
                }

                if (!string.IsNullOrEmpty(mDescription.MaterialSpecular))
                {
                    writer.WriteLine(StringResources.DecryptString(7190) + mDescription.MaterialSpecular);
                }

                if (!string.IsNullOrEmpty(mDescription.MaterialShininess))
                {
                    writer.WriteLine(StringResources.DecryptString(7225) + mDescription.MaterialShininess);
                }

                if (!string.IsNullOrEmpty(mDescription.BackgroundGradient))
                {
                    writer.WriteLine(StringResources.DecryptString(7262) + mDescription.BackgroundGradient);
                }

                Color ambient, diffuse, specular, emission;

                mDescription.GetMaterialColors(out ambient, out diffuse, out specular, out emission);

                // A single line is written if any of the four colours is set. Unset ones become
                // empty fields between separators, so each colour keeps its position. If only
                // diffuse is set, the line is the label, "", a separator, the diffuse values, a
                // separator, "", a separator, "".
                if (!ambient.IsEmpty ||
                    !diffuse.IsEmpty ||
                    !specular.IsEmpty ||
                    !emission.IsEmpty)
                {
                    // Write is used instead of WriteLine until the emission value so that all four
                    // colours stay on one line.
                    writer.Write(StringResources.DecryptString(7301) + FormatColor(ambient)
                                + StringResources.DecryptString(7342));
                    writer.Write(FormatColor(diffuse) + StringResources.DecryptString(7342));
                    writer.Write(FormatColor(specular) + StringResources.DecryptString(7342));
                    writer.WriteLine(FormatColor(emission));
                }

                if (!mDescription.BackgroundRgbColor.IsEmpty)
                {
                    writer.WriteLine(StringResources.DecryptString(7347) + FormatColor(mDescription.BackgroundRgbColor));
                }

                // The closing line marks the end of the labelled block. The representation after
                // it is written as-is, with no newline added.
                writer.WriteLine(StringResources.DecryptString(7390));
                writer.Write(mDescription.AsciiRepresentation);
            }
            finally
            {
                // Close flushes and releases the file even if a write throws. The exception still
                // propagates to the caller after that.
                if (writer != null)
                {
                    writer.Close();
                }
            }
        }
    }
}

/*
 * Builds the Packages branch of the metadata tree for SAP HANA: it takes the package tree from
 * SapHanaMetadataProvider and mirrors it as nested structure items, each package's sub-packages
 * first, then its views.
 */
using ActiveQueryBuilder.Core;
using System.Collections.Generic;

namespace TalmeVio.Data.Sql.SapHana
{

    public class SapHanaMetadataStructureProvider : MetadataStructureProvider
    {
        public override void Fill(BaseMetadataProvider metadata, MetadataStructure structure, MetadataContainer container)
        {
            SapHanaMetadataProvider sapHana = metadata as SapHanaMetadataProvider;

            // Any other provider leaves the structure untouched.
            if (sapHana == null)
            {
                return;
            }

            List<SapHanaMetadataProvider.Package> packages = sapHana.GetSapHanaPackages();

            MetadataStructureItem all = new MetadataStructureItem();
            all.Caption = Resources.TextResources.GetString("Packages");
            structure.Items.Add(all);
            AddPackages(all, packages);
        }

        private void AddPackages(MetadataStructureItem current, List<SapHanaMetadataProvider.Package> packages)
        {
            foreach (SapHanaMetadataProvider.Package pp in packages)
            {
                // Recursion follows Package.Packages, so nesting depth matches the dotted package
                // path.
                MetadataStructureItem i = new MetadataStructureItem() { Caption = pp.Name };
                current.Items.Add(i);
                AddPackages(i, pp.Packages);
                AddObjects(i, pp.Objects);
            }
        }

        private void AddObjects(MetadataStructureItem current, List<SapHanaMetadataProvider.PackageObject> objects)
        {
            foreach (SapHanaMetadataProvider.PackageObject obj in objects)
            {
                MetadataStructureItem i = new MetadataStructureItem();

                // MetadataName carries the quoted schema-qualified name that identifies the view,
                // while Caption shows only the part after the slash.
                i.MetadataName = obj.Name;
                i.Caption = obj.Caption;
                current.Items.Add(i);
            }
        }
    }
}

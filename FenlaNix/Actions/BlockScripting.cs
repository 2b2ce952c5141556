/*
 * Turns a block into one with twelve visibility states by driving block editor commands on the
 * active document. Dynamo opens the block, adds a visibility parameter, creates the states with
 * everything shown, calls HideObjects, removes the default state and saves. HideObjects finds
 * nested references by six block names and keeps one selection set per name in static members of
 * States. It then makes each state current and hides the sets that state should not show. It
 * clears those members at the end, so they hold values only during one call.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace FenlaNix
{
    class BlockScripting
    {
        public static void Dynamo(Transaction trans, string blockName, string symbolName, string wipeoutName, 
            string rangeName, string IrName, string outsideRadioName, string insideRadioName)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            doc.Editor.Command("_.bedit", blockName);
            doc.Editor.Command("_.bparameter", "Visibility", "Label", "vRange", "350,150", "0");
            foreach (string stateName in new System.Collections.Generic.List<string>()
                {
                    States.All, States.AllNw,
                    States.Symbol, States.SymbolNw,
                    States.Range, States.RangeNw,
                    States.Ir, States.IrNw,
                    States.OutsideRadio, States.OutsideRadioNw,
                    States.InsideRadio, States.InsideRadioNw
                })
            {
                // Show makes every object visible in the new state, so the later hiding starts
                // from a fully shown block.
                doc.Editor.Command("_.bvstate", "New", stateName, "Show");
            }

            HideObjects(doc, trans, symbolName, wipeoutName, rangeName, IrName, outsideRadioName, insideRadioName);

            // The state the parameter created is deleted last, once the named states exist to take
            // its place.
            doc.Editor.Command("_.bvstate", "Delete", "VisibilityState0");
            doc.Editor.Command("_.bclose", "save");
        }

        private static void HideObjects(Document doc, Transaction trans, string symbolName, string wipeoutName, string rangeName,
            string irName, string outsideName, string insideName)
        {
            PromptSelectionResult psr = doc.Editor.SelectAll();
            // With nothing selected, no set is stored and every state keeps showing all objects.
            if (!(psr != null && psr.Status == PromptStatus.OK && psr.Value != null) || psr.Value.Count < 1) return;

            foreach (SelectedObject selectedObject in psr.Value)
            {
                // Only nested block references are matched; other entities stay visible in every
                // state.
                if (selectedObject.ObjectId.ObjectClass.Name != "AcDbBlockReference")
                {
                    continue;
                }

                using (BlockReference blockReference = (BlockReference)trans.GetObject(selectedObject.ObjectId, OpenMode.ForRead))
                {
                    // Names compare case-insensitively and the first match in this chain wins; if
                    // several references share one name, the last one visited replaces the earlier
                    // set.
                    if (blockReference.Name.ToUpper() == symbolName.ToUpper()) States.SymbolSS = MakeSelectionSet(blockReference.Id);
                    else if (blockReference.Name.ToUpper() == wipeoutName.ToUpper()) States.WipeoutSS = MakeSelectionSet(blockReference.Id);
                    else if (blockReference.Name.ToUpper() == rangeName.ToUpper()) States.RangeSS = MakeSelectionSet(blockReference.Id);
                    else if (blockReference.Name.ToUpper() == irName.ToUpper()) States.IrSS = MakeSelectionSet(blockReference.Id);
                    else if (blockReference.Name.ToUpper() == outsideName.ToUpper()) States.OutsideRadioSS = MakeSelectionSet(blockReference.Id);
                    else if (blockReference.Name.ToUpper() == insideName.ToUpper()) States.InsideRadioSS = MakeSelectionSet(blockReference.Id);
                }
            }
            psr.Value.Dispose();

            // Each state is made current and then hidden into. All hides nothing, and each base
            // state hides the range, Ir and radio sets other than its own. Each Nw twin hides the
            // same plus the wipeout, and the symbol is never hidden.
            doc.Editor.Command("_.bvstate", "Set", States.All);

            doc.Editor.Command("_.bvstate", "Set", States.AllNw);
            HideRef(doc, States.WipeoutSS);

            doc.Editor.Command("_.bvstate", "Set", States.Symbol);
            HideRef(doc, States.RangeSS);
            HideRef(doc, States.IrSS);
            HideRef(doc, States.OutsideRadioSS);
            HideRef(doc, States.InsideRadioSS);

            doc.Editor.Command("_.bvstate", "Set", States.SymbolNw);
            HideRef(doc, States.WipeoutSS);
            HideRef(doc, States.RangeSS);
            HideRef(doc, States.IrSS);
            HideRef(doc, States.OutsideRadioSS);
            HideRef(doc, States.InsideRadioSS);

            doc.Editor.Command("_.bvstate", "Set", States.Range);
            HideRef(doc, States.IrSS);
            HideRef(doc, States.OutsideRadioSS);
            HideRef(doc, States.InsideRadioSS);

            doc.Editor.Command("_.bvstate", "Set", States.RangeNw);
            HideRef(doc, States.WipeoutSS);
            HideRef(doc, States.IrSS);
            HideRef(doc, States.OutsideRadioSS);
            HideRef(doc, States.InsideRadioSS);

            doc.Editor.Command("_.bvstate", "Set", States.Ir);
            HideRef(doc, States.RangeSS);
            HideRef(doc, States.OutsideRadioSS);
            HideRef(doc, States.InsideRadioSS);

            doc.Editor.Command("_.bvstate", "Set", States.IrNw);
            HideRef(doc, States.WipeoutSS);
            HideRef(doc, States.RangeSS);
            HideRef(doc, States.OutsideRadioSS);
            HideRef(doc, States.InsideRadioSS);

            doc.Editor.Command("_.bvstate", "Set", States.OutsideRadio);
            HideRef(doc, States.RangeSS);
            HideRef(doc, States.IrSS);
            HideRef(doc, States.InsideRadioSS);

            doc.Editor.Command("_.bvstate", "Set", States.OutsideRadioNw);
            HideRef(doc, States.WipeoutSS);
            HideRef(doc, States.RangeSS);
            HideRef(doc, States.IrSS);
            HideRef(doc, States.InsideRadioSS);

            doc.Editor.Command("_.bvstate", "Set", States.InsideRadio);
            HideRef(doc, States.RangeSS);
            HideRef(doc, States.IrSS);
            HideRef(doc, States.OutsideRadioSS);

            doc.Editor.Command("_.bvstate", "Set", States.InsideRadioNw);
            HideRef(doc, States.WipeoutSS);
            HideRef(doc, States.RangeSS);
            HideRef(doc, States.IrSS);
            HideRef(doc, States.OutsideRadioSS);

            // Clearing the sets stops a later call from hiding references of an earlier block when
            // a name is not found in the new one, since an unmatched name leaves the old value in
            // place.
            States.SymbolSS = null;
            States.WipeoutSS = null;
            States.RangeSS = null;
            States.IrSS = null;
            States.OutsideRadioSS = null;
            States.InsideRadioSS = null;
        }

        static SelectionSet MakeSelectionSet(ObjectId oID)
        {
            ObjectIdCollection oIDs = new ObjectIdCollection();
            oIDs.Add(oID);
            // The one id is copied into an array because FromObjectIds takes an array, giving a
            // set with exactly one object.
            ObjectId[] objIDs = new ObjectId[oIDs.Count];
            oIDs.CopyTo(objIDs, 0);
            return SelectionSet.FromObjectIds(objIDs);
        }
        static void HideRef(Document doc, SelectionSet ss)
        {
            // A missing or empty set is skipped, so a name with no matching reference hides
            // nothing in that state.
            if (ss == null || ss.Count < 1) return;
            // The empty string ends object selection and Current applies the hiding only to the
            // state now set.
            doc.Editor.Command("_.bvhide", ss, "", "Current");
        }
    }
}

using UnityEngine;

namespace LethalEcology
{
    // Dispatches the eco commands typed at the ship terminal: the first word is the command, the rest its argument.
    public static class EcoTerminal
    {
        public static bool TryHandle(Terminal terminal, string typed)
        {
            string line = (typed ?? "").Trim();
            int space = line.IndexOf(' ');
            string command = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            string argument = space < 0 ? "" : line.Substring(space + 1).Trim();
            string page;
            switch (command)
            {
                case "ecohelp": page = EcologyText.Help(); break;
                case "ecoindex": page = EcologyText.Index(); break;
                case "ecofind": page = argument.Length == 0 ? "Usage: ecofind <text>" : EcologyText.Find(argument); break;
                case "ecostatus": page = EcologyText.Status(); break;
                case "ecomoons": page = EcologyText.Moons(); break;
                case "ecomoon": page = argument.Length == 0 ? "Usage: ecomoon <moon>" : EcologyText.MoonDetail(argument); break;
                case "ecospecies": page = argument.Length == 0 ? EcologyText.SpeciesIndex() : EcologyText.SpeciesDetail(argument); break;
                case "ecoweb": page = EcologyText.Web(); break;
                case "ecobudget": page = EcologyText.Budget(); break;
                case "ecocensus": page = EcologyText.Census(); break;
                case "ecoterritory": page = EcologyText.Territories(); break;
                case "ecocultivation": page = EcologyText.Cultivation(); break;
                case "ecocrop": page = argument.Length == 0 ? "Usage: ecocrop <name>" : EcologyText.CropDetail(argument); break;
                case "ecoitems": page = EcologyText.Items(); break;
                case "ecohold": page = EcologyText.Hold(); break;
                case "ecocapture":
                case "ecogear": page = EcologyText.Gear(); break;
                case "ecomechanic": page = argument.Length == 0 ? EcologyText.Mechanics() : EcologyText.MechanicDetail(argument); break;
                case "ecomanual": page = EcologyText.Manual(); break;
                case "ecocompat": page = EcologyText.Compat(); break;
                case "ecolog": page = EcologyText.Log(int.TryParse(argument, out int count) ? count : 12); break;
                default: return false;
            }
            Show(terminal, page);
            return true;
        }

        private static void Show(Terminal terminal, string text)
        {
            TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
            node.displayText = text.TrimEnd() + "\n\n";
            node.clearPreviousText = true;
            terminal.LoadNewNode(node);
        }
    }
}

/*
 * Keeps one category bit mask per severity for a SeverityCategoryFilter and lets callers include
 * or exclude category bits for one severity or for all of them. Save writes the masks back to the
 * filter. The two factories supply the severity list and all-categories mask for logging filters
 * or infra filters.
 */
using Rendario.Infra.LogReader;
using System.Collections.Generic;
using System.Linq;

namespace Rendario.Infra.LogViewer.Classes
{
    public class CategoryMasks
    {
        static public CategoryMasks LoggingCategoryMasks(SeverityCategoryFilter filterValue)
        {
            return new CategoryMasks(filterValue, LogReaderDataProvider.LoggingSeverityIDs, LogReaderDataProvider.LoggingAllCategoriesMask);
        }
        static public CategoryMasks InfraCategoryMasks(SeverityCategoryFilter filterValue)
        {
            return new CategoryMasks(filterValue, LogReaderDataProvider.InfraSeverityIDs, LogReaderDataProvider.InfraAllCategoriesMask);
        }

        SeverityCategoryFilter filter;
        Dictionary<uint, uint> masks;
        uint allCategoriesMask;


        /// <summary>
        /// Any listed severity missing from the filter's masks is added with every category
        /// included, so GetMask and AdjustMask find an entry for each listed severity.
        /// </summary>
        public CategoryMasks(SeverityCategoryFilter srcFilter, uint[] severities, uint allMask)
        {
            filter = srcFilter;
            masks = filter.Masks;
            allCategoriesMask = allMask;
            foreach (var sev in severities)
            {
                uint val = 0;
                if (!masks.TryGetValue(sev, out val))
                {
                    masks.Add(sev, allCategoriesMask);
                }
            }
        }

        public uint AllCategoriesMask
        {
            get
            {
                return allCategoriesMask;
            }
        }

        public uint Product
        {
            get
            {
                // AND across severities, seeded with allCategoriesMask, so with no entries it
                // equals allCategoriesMask.
                return masks.Aggregate(allCategoriesMask, (result, kvp) => result = result & kvp.Value);
            }
        }

        public uint Sum 
        {
            get
            {
                return masks.Aggregate((uint)0, (result, kvp) => result = result | kvp.Value);
            }
        }

        public uint GetMask(uint severityId)
        {
            // A severity with no entry reports 0, meaning no categories.
            uint ret = 0;
            masks.TryGetValue(severityId, out ret);
            return ret;
        }

        public void AdjustMask(uint severityId, uint mask, bool include)
        {
            if (severityId != 0)
            {
                // Excluding also clips the result to allCategoriesMask. For example, 13 with mask
                // 4 and an all-mask of 15 becomes 9. The severity must already have an entry.
                masks[severityId] = include ? masks[severityId] | mask : masks[severityId] & ~mask & allCategoriesMask;
            }
            else
            {
                // Takes a snapshot of the entries, because assigning through the indexer while
                // enumerating the dictionary itself would throw.
                var keys = masks.ToArray();
                if (include)
                {
                    foreach (var key in keys)
                    {
                        masks[key.Key] = key.Value | mask;
                    }
                }
                else
                {
                    var inverted = ~mask & allCategoriesMask;
                    foreach (var key in keys)
                    {
                        masks[key.Key] = key.Value & inverted;
                    }
                }
            }
        }

        /// <summary>
        /// Pushes every severity mask through the filter's indexer.
        /// </summary>
        public void Save()
        {
            foreach (var keyValuePair in masks)
            {
                filter[keyValuePair.Key] = keyValuePair.Value;
            }            
        }
    }
}

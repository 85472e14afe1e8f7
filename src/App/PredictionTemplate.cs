/*
 * Holds one prediction setup: a name, a submission time and outcome texts.
 */
using System.Collections.Generic;

namespace App
{
    public class PredictionTemplate
    {
        public string Name { get; set; }
        public string SubmissionTime { get; set; }
        public List<string> Outcomes { get; set; } = new();
    }
}

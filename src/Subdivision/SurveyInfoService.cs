/*
 * Reads and writes a document's survey info through its sidecar data; Write also marks the
 * document's engine dirty after storing the record.
 */
using GalriNor.App.CAD.Services;
using GalriNor.App.Models.Survey;

namespace Subdivision;

public sealed class SurveyInfoService
{
    public SurveyInfoRecord Read(CadOpenDocument document)
    {
        return SurveyInfoSidecar.FromSidecar(document.NodSidecarData);
    }

    public void Write(CadOpenDocument document, SurveyInfoRecord record)
    {
        SurveyInfoSidecar.WriteToSidecar(document.NodSidecarData, record);
        document.Engine.MarkDirty();
    }
}

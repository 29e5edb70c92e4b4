/*
 * Reads share-access events 5140 and 5145 from the Security log for a date range and returns them
 * as NetworkShareAccess objects, newest first. GetAccessEvents checks the range, then walks the
 * records through EventLogReaderHelper.ForEachCachedEvent. It drops technical accounts and
 * loopback or placeholder source addresses, and fills in missing share names and paths from
 * ObjectName. Event log exceptions that escape the walk are rethrown as InvalidOperationException
 * with a readable message.
 */
using System;
using System.Collections.Generic;
using WinLogAudit.Models;

namespace WinLogAudit.Helpers
{
    /// <summary>
    /// Extrai os eventos de acesso a partilhas de rede do Security-Log:
    ///   5140 - "Acesso a um objeto de partilha de rede foi concedido."
    ///   5145 - "Verificação de acesso a objeto de partilha de rede foi efetuada."
    /// Exclui contas técnicas e endereços de loopback/placeholder.
    /// </summary>
    internal static class GetNetworkShareAccess
    {
        private static readonly int[] IdsEventoAlvo = { 5140, 5145 };

        /// <summary>
        /// Lê do Security-Log as entradas com os IDs 5140/5145 no período indicado,
        /// devolvendo-as já tipadas e mais recentes primeiro.
        /// </summary>
        public static List<NetworkShareAccess> GetAccessEvents(DateTime filterDateBegin, DateTime filterDateEnd, Action<string> aoErro = null)
        {
            // Equal dates are accepted; only a begin date after the end date is rejected, and that
            // happens before any log is read.
            if (filterDateBegin > filterDateEnd)
                throw new ArgumentException("A data inicial não pode ser posterior à data final.", nameof(filterDateBegin));

            // 256 is only the starting capacity; the list grows as needed.
            var resultado = new List<NetworkShareAccess>(256);

            // Only the three exception types caught below are translated; any other exception
            // propagates unchanged.
            try
            {
                EventLogReaderHelper.ForEachCachedEvent("Security", IdsEventoAlvo, filterDateBegin, filterDateEnd, (record) =>
                {
                    string subjectUser = EventLogReaderHelper.GetEventDataValue(record, "SubjectUserName");
                    string subjectDomain = EventLogReaderHelper.GetEventDataValue(record, "SubjectDomainName");
                    string subjectSid = EventLogReaderHelper.GetEventDataValue(record, "SubjectUserSid");
                    string ipAddress = EventLogReaderHelper.GetEventDataValue(record, "IpAddress");

                    // Both filters run before the object is built, so a skipped record costs only
                    // four field reads.
                    if (TechnicalAccountFilter.IsTechnicalAccount(subjectUser, subjectDomain, subjectSid))
                        return;

                    if (TechnicalAccountFilter.IsLoopbackOrPlaceholderAddress(ipAddress))
                        return;

                    var acesso = new NetworkShareAccess
                    {
                        AccessTime = record.TimeCreated,
                        EventId = record.Id,
                        UserName = subjectUser,
                        Domain = subjectDomain,
                        UserSid = subjectSid,
                        ShareName = EventLogReaderHelper.GetEventDataValue(record, "ShareName"),
                        ShareLocalPath = EventLogReaderHelper.GetEventDataValue(record, "ShareLocalPath"),
                        RelativeTargetName = EventLogReaderHelper.GetEventDataValue(record, "RelativeTargetName"),
                        SourceIpAddress = ipAddress,
                        SourcePort = EventLogReaderHelper.GetEventDataValue(record, "IpPort"),
                        AccessMask = EventLogReaderHelper.GetEventDataValue(record, "AccessMask"),
                        AccessReason = EventLogReaderHelper.GetEventDataValue(record, "AccessReason"),
                        ObjectType = EventLogReaderHelper.GetEventDataValue(record, "ObjectType"),
                        EventRecordId = record.RecordId
                    };

                    // Alguns sistemas registam o nome da partilha no campo ObjectName em vez de ShareName.
                    if (string.IsNullOrEmpty(acesso.ShareName))
                        acesso.ShareName = EventLogReaderHelper.GetEventDataValue(record, "ObjectName");
                    // ObjectName is also used as the path when ShareLocalPath is empty, so both
                    // fields can end up holding the same value.
                    if (string.IsNullOrEmpty(acesso.ShareLocalPath))
                        acesso.ShareLocalPath = EventLogReaderHelper.GetEventDataValue(record, "ObjectName");

                    resultado.Add(acesso);
                }, aoErro);
            }
            catch (System.Diagnostics.Eventing.Reader.EventLogNotFoundException ex)
            {
                // EventLogNotFoundException derives from EventLogException, so it has to be caught
                // first; with the order reversed the code would not compile.
                throw new InvalidOperationException("O log 'Security' não foi encontrado neste sistema.", ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new InvalidOperationException("Sem permissões para ler o Security log. Executar como administrador.", ex);
            }
            catch (System.Diagnostics.Eventing.Reader.EventLogException ex)
            {
                throw new InvalidOperationException("Falha ao ler o Security log.", ex);
            }

            // Mais recentes primeiro
            resultado.Sort((a, b) => Nullable.Compare(b.AccessTime, a.AccessTime));
            // Records without an AccessTime end up last, because Nullable.Compare ranks null
            // lowest and the comparison is reversed.
            return resultado;
        }
    }
}

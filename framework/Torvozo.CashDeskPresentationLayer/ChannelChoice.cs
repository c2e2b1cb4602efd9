using System.Collections.Generic;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The choice of a communication channel whose manager keeps the channel's id as text: the entries of
    /// the channel list carry the id as RelatedObject (see PropertyRowsView.AddFor).
    /// </summary>
    internal sealed class ChannelChoice
    {
        private readonly System.Func<OneToOneRelationStruct[]> _channels;
        private readonly System.Func<string> _get;
        private readonly System.Action<string> _set;

        public ChannelChoice(System.Func<OneToOneRelationStruct[]> channels, System.Func<string> get, System.Action<string> set)
        {
            _channels = channels;
            _get = get;
            _set = set;
        }

        public OneToOneRelationStruct[] Channels
        {
            get { return _channels() ?? new OneToOneRelationStruct[0]; }
        }

        public OneToOneRelationStruct Channel
        {
            get
            {
                foreach (OneToOneRelationStruct channel in Channels)
                {
                    if (object.Equals(channel.RelatedObject, _get()))
                    {
                        return channel;
                    }
                }
                return new OneToOneRelationStruct();
            }
            set { _set(value.RelatedObject as string); }
        }
    }
}

/*
 * Represents one row of device data bound to the UI through Livet's NotificationObject. Each
 * setter ignores an unchanged value and otherwise raises PropertyChanged with its own property
 * name. A row may be tied to a ListMain parent, whose RollBack row serves as a one-slot store:
 * Backup copies five display fields into it, and RollBack copies them back. The add, remove and
 * membership helpers all act on the parent's ObserCollectList.
 */
using R4180LkUpdateWzd.Properties;
using Livet;


namespace R4180LkUpdateWzd.Models
{
    public sealed class RowMember : NotificationObject
    {
        private int _ResultColorRow;
        public int ResultColorRow
        {
            get { return _ResultColorRow; }
            set
            {
                if (_ResultColorRow == value)
                    return;
                _ResultColorRow = value;
                RaisePropertyChanged("ResultColorRow");
            }
        }


        private string _ModelNameRow;
        public string ModelNameRow
        {
            get { return _ModelNameRow; }
            set
            {
                if (_ModelNameRow == value)
                    return;
                _ModelNameRow = value;
                RaisePropertyChanged("ModelNameRow");
            }
        }

        private string _IpAdrRow;
        public string IpAdrRow
        {
            get { return _IpAdrRow; }
            set
            {
                if (_IpAdrRow == value)
                    return;
                _IpAdrRow = value;
                RaisePropertyChanged("IpAdrRow");
            }
        }

        private string _BandCodeRow;
        public string BandCodeRow
        {
            get { return _BandCodeRow; }
            set
            {
                if (_BandCodeRow == value)
                    return;
                _BandCodeRow = value;
                RaisePropertyChanged("BandCodeRow");
            }
        }

        private int _ChkNumRow;
        public int ChkNumRow
        {
            get { return _ChkNumRow; }
            set
            {
                if (_ChkNumRow == value)
                    return;
                _ChkNumRow = value;
                RaisePropertyChanged("ChkNumRow");
            }
        }

        //このデータ行を削除する前のカウントダウン。２回発生したら削除。
        private int m_DelCounter;
        public int DelCounter
        {
            get{return m_DelCounter;}
            set
            {
                if (m_DelCounter == value)
                    return;
                m_DelCounter = value;
                RaisePropertyChanged("DelCounter");
            }
        }

        /// <summary>
        /// May be null, as it is for rows built by BackGroundThread.FindBy. Backup and RollBack
        /// then do nothing, but the three collection helpers dereference it and need a real parent.
        /// </summary>
        private ListMain m_parentObserval;

        public RowMember(ListMain parent)
        {
            m_parentObserval = parent;
            DelCounter = 0;
        }
        public void Backup()
        {
            // DelCounter is not copied, so a rollback leaves it as it is. Each Backup overwrites
            // whatever the parent's RollBack held, so only the latest backup can be restored.
            if (m_parentObserval != null)
            {
                m_parentObserval.RollBack.ChkNumRow = ChkNumRow;
                m_parentObserval.RollBack.IpAdrRow = IpAdrRow;
                m_parentObserval.RollBack.ModelNameRow = ModelNameRow;
                m_parentObserval.RollBack.BandCodeRow = BandCodeRow;
                m_parentObserval.RollBack.ResultColorRow = ResultColorRow;
            }
        }
        public void RollBack()
        {
            if (m_parentObserval != null)
            {
                ChkNumRow = m_parentObserval.RollBack.ChkNumRow ;
                IpAdrRow = m_parentObserval.RollBack.IpAdrRow;
                ModelNameRow = m_parentObserval.RollBack.ModelNameRow;
                BandCodeRow = m_parentObserval.RollBack.BandCodeRow;
                ResultColorRow = m_parentObserval.RollBack.ResultColorRow ;
            }
        }

        public bool IsIncludedInMainCollection()
        {
            // Membership is checked against the parent's shared collection, not a list kept by
            // this row.
            return m_parentObserval.ObserCollectList.Contains(this);
        }
        public void AddThisToMainCollection()
        {
            m_parentObserval.ObserCollectList.Add(this);
        }
        public void RemoveThisFromMainCollection()
        {
            m_parentObserval.ObserCollectList.Remove(this);
        }

    }
}

/*
 * Grants and frees crossings recorded in the first table of a caller-owned DataSet, where each
 * row's AGV编号 holds the occupying vehicle and 0 means free. Path_Reset runs under one lock. With a
 * positive Path_ID it frees the rows named by a reset-relation table; otherwise it hands over to
 * BlockCross, which takes a second lock and runs blockcross. blockcross checks who holds the
 * requested line and landmark, claims the matching reference rows for the vehicle, and clears the
 * vehicle's other rows. All changes are made in place on the passed DataSet.
 */
using System;
using System.Data;

namespace Crossing
{
    public class Crossing
    {
        /// <summary>
        /// Serializes Path_Reset calls so two resets or reset-driven requests never edit the shared
        /// table at the same time.
        /// </summary>
        static Object obj = new Object();

        /// <summary>
        /// With a positive Path_ID the result is 1 if at least one row was freed and 0 otherwise;
        /// with Path_ID of zero or less it is whatever blockcross returns.
        /// </summary>
        public static int Path_Reset(int Line_ID, int Landmark_ID, int Agv_Id,
                DataSet ds_CrossInfo, DataSet ds_Reset_Relation, int Path_ID)
        {
            lock (obj)
            {
                int returnValue = 0;
                if (Path_ID > 0)
                {
                    try
                    {
                        DataView dv_Reset_Relation = new DataView(ds_Reset_Relation.Tables[0]);
                        // Matches on Path_ID, not Line_ID, which is only used on the BlockCross
                        // branch.
                        dv_Reset_Relation.RowFilter = "Current_Line_ID= " + Path_ID + " and Current_Landmark= " + Landmark_ID;
                        // Only original row versions are considered, so rows added to the relation
                        // table and not yet accepted are ignored.
                        dv_Reset_Relation.RowStateFilter = DataViewRowState.OriginalRows;
                        DataTable temp_Table = dv_Reset_Relation.ToTable();
                        if (temp_Table.Rows.Count == 0)
                        {
                            return 0;
                        }

                        for (int i = 0; i < temp_Table.Rows.Count; i++)
                        {
                            for (int j = 0; j < ds_CrossInfo.Tables[0].Rows.Count; j++)
                            {
                                // A row is freed only when the reset line and landmark match as
                                // strings and this vehicle holds it. For example, relation 2/15
                                // and a crossing row 2/15 held by "7" with Agv_Id 7 sets that row
                                // to 0 and the result to 1.
                                if (temp_Table.Rows[i]["Reset_Line_ID"].ToString() == ds_CrossInfo.Tables[0].Rows[j]["当前产线编号"].ToString()
                                    && temp_Table.Rows[i]["Reset_Landmark"].ToString() == ds_CrossInfo.Tables[0].Rows[j]["当前地标编号"].ToString()
                                    && ds_CrossInfo.Tables[0].Rows[j]["AGV编号"].ToString() == Agv_Id.ToString())
                                {
                                    ds_CrossInfo.Tables[0].Rows[j]["AGV编号"] = 0;
                                    returnValue = 1;
                                }
                            }
                        }
                    }
                    catch { }

                    // Because the catch above swallows all errors, rows freed before a failure
                    // stay freed and the result can still be 1.
                    return returnValue;
                }


                returnValue = BlockCross(Line_ID, Landmark_ID, Agv_Id, ds_CrossInfo);

                return returnValue;
            }
        }

        static Object obj_blockcross = new Object();
        /// <summary>
        /// Results are 2 for a release-all request, a negative vehicle number when another vehicle
        /// blocks, 1 when granted, and 0 when no row matches the requested line and landmark.
        /// </summary>
        public static int BlockCross(int AssemblyLineID, int LandMarkID, int agv_no, DataSet ds_CrossInfo)
        {
            lock (obj_blockcross)
            {
                return blockcross(AssemblyLineID, LandMarkID, agv_no, ds_CrossInfo);
            }
        }
        private static int blockcross(int AssemblyLineID, int LandMarkID, int agv_no, DataSet ds_CrossInfo)
        {
            String changedRows = "";
            int iagv = 0;
            string resetMode = "1";
            for (int i = 0; i < ds_CrossInfo.Tables[0].Rows.Count; i++)
            {
                if (LandMarkID == 0)
                {
                    // LandMarkID 0 is a release-all request: every row held by agv_no is set to 0.
                    // A non-numeric AGV编号 makes Convert.ToInt16 throw, and nothing here catches
                    // it.
                    if (Convert.ToInt16(ds_CrossInfo.Tables[0].Rows[i]["AGV编号"].ToString()) == agv_no)
                    {
                        ds_CrossInfo.Tables[0].Rows[i]["AGV编号"] = 0;
                        changedRows += ds_CrossInfo.Tables[0].Rows[i]["参考产线编号"].ToString() + "-" + ds_CrossInfo.Tables[0].Rows[i]["参考地标编号"].ToString();
                    }
                    continue;                   
                }   
            }

            if (LandMarkID == 0)
                return 2;


            foreach (DataRow dr in ds_CrossInfo.Tables[0].Rows)
            {
                // When another vehicle holds the requested spot, the result becomes its negated
                // number. For example, AGV 5 holding the spot while agv_no is 3 gives -5, and the
                // scan stops.
                if ((dr["当前产线编号"].ToString() == AssemblyLineID.ToString() && dr["当前地标编号"].ToString() == LandMarkID.ToString()) && Convert.ToInt16(dr["AGV编号"].ToString()) > 0 && Convert.ToInt16(dr["AGV编号"].ToString()) != agv_no) //判断其他AGV占位
                {
                    iagv = -Convert.ToInt16(dr["AGV编号"].ToString());
                    resetMode = dr["复位模式"].ToString();
                    break;
                }
                if ((dr["当前产线编号"].ToString() == AssemblyLineID.ToString() && dr["当前地标编号"].ToString() == LandMarkID.ToString()) && (Convert.ToInt16(dr["AGV编号"].ToString()) == 0 || Convert.ToInt16(dr["AGV编号"].ToString()) == agv_no))
                {
                    // Each free or self-held matching row adds one, so two such rows give 2. That
                    // total is capped to 1 below.
                    iagv += 1;
                    resetMode = dr["复位模式"].ToString();
                }
                else if ((dr["当前产线编号"].ToString() == AssemblyLineID.ToString() && dr["当前地标编号"].ToString() == LandMarkID.ToString()))
                {
                    resetMode = dr["复位模式"].ToString();
                }

            }
            if (iagv > 1)
                iagv = 1;
            for (int i = 0; i < ds_CrossInfo.Tables[0].Rows.Count; i++)
            {
                if (Convert.ToInt16(ds_CrossInfo.Tables[0].Rows[i]["参考产线编号"].ToString()) == AssemblyLineID && Convert.ToInt16(ds_CrossInfo.Tables[0].Rows[i]["参考地标编号"].ToString()) == LandMarkID)
                {
                    if (iagv == 1)
                    {
                        ds_CrossInfo.Tables[0].Rows[i]["AGV编号"] = agv_no;
                        changedRows = changedRows + ds_CrossInfo.Tables[0].Rows[i]["参考产线编号"].ToString() + "-" + ds_CrossInfo.Tables[0].Rows[i]["参考地标编号"].ToString() + " used!" + agv_no.ToString() + "  ";

                    }

                }
                else
                {
                    // A vehicle's rows outside the requested reference are cleared when it is
                    // granted or nothing matched. When it is blocked (iagv negative), they are
                    // cleared only if resetMode is "0". resetMode is taken from the last matching
                    // row seen and is "1" when none matched.
                    if (Convert.ToInt16(ds_CrossInfo.Tables[0].Rows[i]["AGV编号"].ToString()) == agv_no && (resetMode == "0" || iagv == 1 || iagv == 0))
                    {
                        ds_CrossInfo.Tables[0].Rows[i]["AGV编号"] = 0;
                        changedRows = changedRows + ds_CrossInfo.Tables[0].Rows[i]["参考产线编号"].ToString() + "-" + ds_CrossInfo.Tables[0].Rows[i]["参考地标编号"].ToString() + " clear!" + agv_no.ToString() + "  ";

                    }
                }

            }
            return iagv;

        }


    }


}
